using FluentMigrator;
using RenvoVio.Workflow.Migrator;

namespace WorkflowServer.Migrator.MySQL.Migrations
{
    /// <summary>
    /// Versions are applied in ascending number order, so the stats table exists before the index
    /// step at 2000030 checks it.
    /// </summary>
    [Migration(2000010)]
    // ReSharper disable once InconsistentNaming
    public class Migration2000010WorkflowServerStats : Migration
    {
        public override void Up()
        {
            this.EmbeddedScript();
        }

        /// <summary>
        /// Down is empty, so rolling back past this version leaves the stats table and its data in
        /// place.
        /// </summary>
        public override void Down()
        {
        }
    }

    /// <summary>
    /// This must run before 2000040, whose index check reads this table.
    /// </summary>
    [Migration(2000020)]
    // ReSharper disable once InconsistentNaming
    public class Migration2000020WorkflowServerProcessHistory : Migration
    {
        public override void Up()
        {
            this.EmbeddedScript();
        }

        public override void Down()
        {
        }
    }

    [Migration(2000030)]
    // ReSharper disable once InconsistentNaming
    public class Migration2000030WorkflowServerStatsIndex : Migration
    {
        public override void Up()
        {
            // The script runs only when this index is missing, so a database that already has it
            // is left unchanged and the version is still recorded as applied.
            if (!Schema.Table("workflowserverstats").Index("ix_workflowserverstats_processid").Exists())
                this.EmbeddedScript();
        }

        public override void Down()
        {
        }
    }

    [Migration(2000040)]
    // ReSharper disable once InconsistentNaming
    public class Migration2000040WorkflowServerProcessHistoryIndex : Migration
    {
        public override void Up()
        {
            // The lookup uses the index name exactly as written here, and the script runs only
            // when no index of that name is found on workflowserverprocesshistory.
            if (!Schema.Table("workflowserverprocesshistory").Index("ix_workflowServerprocesshistory_processid")
                .Exists())
                this.EmbeddedScript();
        }

        public override void Down()
        {
        }
    }

    /// <summary>
    /// Unlike the column steps, this runs its script with no existence check, so it relies on the
    /// version table to keep it from running twice.
    /// </summary>
    [Migration(2000050)]
    // ReSharper disable once InconsistentNaming
    public class Migration2000050AlterWorkflowInbox : Migration
    {
        public override void Up()
        {
            this.EmbeddedScript();
        }

        public override void Down()
        {
        }
    }

    [Migration(2000060)]
    // ReSharper disable once InconsistentNaming
    public class Migration2000060WorkflowReportBySchemes : Migration
    {
        public override void Up()
        {
            this.EmbeddedScript();
        }

        public override void Down()
        {
        }
    }

    /// <summary>
    /// A later step, 2000180, runs its own script for the same report, and it is applied after this
    /// one.
    /// </summary>
    [Migration(2000070)]
    // ReSharper disable once InconsistentNaming
    public class Migration2000070WorkflowReportByTransitions : Migration
    {
        public override void Up()
        {
            this.EmbeddedScript();
        }

        public override void Down()
        {
        }
    }

    /// <summary>
    /// A later step, 2000190, runs its own script for the same report, and it is applied after this
    /// one.
    /// </summary>
    [Migration(2000080)]
    // ReSharper disable once InconsistentNaming
    public class Migration2000080WorkflowReportByStats : Migration
    {
        public override void Up()
        {
            this.EmbeddedScript();
        }

        public override void Down()
        {
        }
    }

    [Migration(2000090)]
    // ReSharper disable once InconsistentNaming
    public class Migration2000090AddColumnDeleteFinalized : Migration
    {
        public override void Up()
        {
            // The column is added only when it is absent, so running this on a schema that already
            // has DeleteFinalized does not fail on a duplicate column.
            if (!Schema.Table("workflowscheme").Column("DeleteFinalized").Exists()) this.EmbeddedScript();
        }

        public override void Down()
        {
        }
    }


    [Migration(2000100)]
    // ReSharper disable once InconsistentNaming
    public class Migration2000100AddColumnDontFillInbox : Migration
    {
        public override void Up()
        {
            // The guard looks up the column by the exact name written here, and the script runs
            // whenever no column of that name is found on workflowscheme.
            if (!Schema.Table("workflowscheme").Column("DontFillIndox").Exists()) this.EmbeddedScript();
        }

        public override void Down()
        {
        }
    }


    [Migration(2000110)]
    // ReSharper disable once InconsistentNaming
    public class Migration2000110AddColumnDontPreExecute : Migration
    {
        public override void Up()
        {
            // The script runs only when DontPreExecute is absent from workflowscheme.
            if (!Schema.Table("workflowscheme").Column("DontPreExecute").Exists()) this.EmbeddedScript();
        }

        public override void Down()
        {
        }
    }


    [Migration(2000120)]
    // ReSharper disable once InconsistentNaming
    public class Migration2000120AddColumnAutoStart : Migration
    {
        public override void Up()
        {
            // The script runs only when AutoStart is absent from workflowscheme.
            if (!Schema.Table("workflowscheme").Column("AutoStart").Exists()) this.EmbeddedScript();
        }

        public override void Down()
        {
        }
    }


    [Migration(2000130)]
    // ReSharper disable once InconsistentNaming
    public class Migration2000130AddColumnDefaultForm : Migration
    {
        public override void Up()
        {
            // The script runs only when DefaultForm is absent from workflowscheme.
            if (!Schema.Table("workflowscheme").Column("DefaultForm").Exists()) this.EmbeddedScript();
        }

        public override void Down()
        {
        }
    }


    [Migration(2000140)]
    // ReSharper disable once InconsistentNaming
    public class Migration2000140WorkflowServerLogs : Migration
    {
        public override void Up()
        {
            this.EmbeddedScript();
        }

        public override void Down()
        {
        }
    }

    [Migration(2000150)]
    // ReSharper disable once InconsistentNaming
    public class Migration2000150WorkflowServerUser : Migration
    {
        public override void Up()
        {
            this.EmbeddedScript();
        }

        public override void Down()
        {
        }
    }


    /// <summary>
    /// Numbered after 2000150, so the user table is created before the credential script runs.
    /// </summary>
    [Migration(2000160)]
    // ReSharper disable once InconsistentNaming
    public class Migration2000160WorkflowServerUserCredential : Migration
    {
        public override void Up()
        {
            this.EmbeddedScript();
        }

        public override void Down()
        {
        }
    }

    [Migration(2000170)]
    // ReSharper disable once InconsistentNaming
    public class Migration2000170WorkflowServerProcessLogs : Migration
    {
        public override void Up()
        {
            this.EmbeddedScript();
        }

        public override void Down()
        {
        }
    }

    [Migration(2000180)]
    // ReSharper disable once InconsistentNaming
    public class Migration2000180WorkflowReportByTransitions : Migration
    {
        public override void Up()
        {
            this.EmbeddedScript();
        }

        public override void Down()
        {
        }
    }

    [Migration(2000190)]
    // ReSharper disable once InconsistentNaming
    public class Migration2000190WorkflowReportByStats : Migration
    {
        public override void Up()
        {
            this.EmbeddedScript();
        }

        public override void Down()
        {
        }
    }
}
