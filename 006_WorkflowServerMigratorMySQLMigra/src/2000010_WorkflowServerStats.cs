/*
 * Defines a run of FluentMigrator migrations in the MySQL migrations namespace, numbered 2000010
 * through 2000190 in steps of ten. Each one pairs its version with an SQL resource name in its
 * WorkflowEngineMigration attribute and hands its Up step to EmbeddedScript. FluentMigrator
 * applies pending migrations in ascending version order, so the numbers set the sequence, not the
 * order of classes in this file. Some Up methods first check the live schema for an index or
 * column and skip the call when it is already there. Every Down is empty, so migrating down past
 * these versions makes no schema change.
 */
using FluentMigrator;
using RenvoVio.Workflow.Migrator;

namespace WorkflowServer.Migrator.MySQL.Migrations
{
    /// <summary>
    /// FluentMigrator records this version number once the migration succeeds; changing it makes
    /// the runner treat the class as a new, unapplied migration.
    /// </summary>
    [Migration(2000010)]
    [WorkflowEngineMigration("WorkflowServer.Migrations.Updates.2000010_WorkflowServerStats.sql")]
    // ReSharper disable once InconsistentNaming
    public class Migration2000010WorkflowServerStats : Migration
    {
        /// <summary>
        /// Runs without any check, so it relies on the runner applying version 2000010 at most once
        /// per database.
        /// </summary>
        public override void Up()
        {
            this.EmbeddedScript();
        }

        /// <summary>
        /// Left empty, so a rollback below 2000010 undoes nothing that Up did.
        /// </summary>
        public override void Down()
        {
        }
    }

    [Migration(2000020)]
    [WorkflowEngineMigration("WorkflowServer.Migrations.Updates.2000020_WorkflowServerProcessHistory.sql")]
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
    [WorkflowEngineMigration("WorkflowServer.Migrations.Updates.2000030_WorkflowServerStatsIndex.sql")]
    // ReSharper disable once InconsistentNaming
    public class Migration2000030WorkflowServerStatsIndex : Migration
    {
        public override void Up()
        {
            // Schema.Table(...).Index(...).Exists() queries the database when the migration runs.
            // If ix_workflowserverstats_processid is already present, the script is skipped, so Up
            // also succeeds on a database that has that index already.
            if (!Schema.Table("workflowserverstats").Index("ix_workflowserverstats_processid").Exists())
                this.EmbeddedScript();
        }

        public override void Down()
        {
        }
    }

    [Migration(2000040)]
    [WorkflowEngineMigration("WorkflowServer.Migrations.Updates.2000040_WorkflowServerProcessHistoryIndex.sql")]
    // ReSharper disable once InconsistentNaming
    public class Migration2000040WorkflowServerProcessHistoryIndex : Migration
    {
        public override void Up()
        {
            // Same guard as version 2000030, applied to the workflowserverprocesshistory table and
            // the index name given here.
            if (!Schema.Table("workflowserverprocesshistory").Index("ix_workflowServerprocesshistory_processid")
                .Exists())
                this.EmbeddedScript();
        }

        public override void Down()
        {
        }
    }

    [Migration(2000050)]
    [WorkflowEngineMigration("WorkflowServer.Migrations.Updates.2000050_AlterWorkflowInbox.sql")]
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
    [WorkflowEngineMigration("WorkflowServer.Migrations.Updates.2000060_WorkflowReportBySchemes.sql")]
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

    [Migration(2000070)]
    [WorkflowEngineMigration("WorkflowServer.Migrations.Updates.2000070_WorkflowReportByTransitions.sql")]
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

    [Migration(2000080)]
    [WorkflowEngineMigration("WorkflowServer.Migrations.Updates.2000080_WorkflowReportByStats.sql")]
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
    [WorkflowEngineMigration("WorkflowServer.Migrations.Updates.2000090_AddColumnDeleteFinalized.sql")]
    // ReSharper disable once InconsistentNaming
    public class Migration2000090AddColumnDeleteFinalized : Migration
    {
        public override void Up()
        {
            // Guards on the DeleteFinalized column of workflowscheme. If the column exists the
            // script is not called, so running against an already altered table does not repeat
            // it.
            if (!Schema.Table("workflowscheme").Column("DeleteFinalized").Exists()) this.EmbeddedScript();
        }

        public override void Down()
        {
        }
    }


    [Migration(2000100)]
    [WorkflowEngineMigration("WorkflowServer.Migrations.Updates.2000100_AddColumnDontFillInbox.sql")]
    // ReSharper disable once InconsistentNaming
    public class Migration2000100AddColumnDontFillInbox : Migration
    {
        public override void Up()
        {
            // The check looks for a column named DontFillIndox, exactly as spelled here, and the
            // script runs only when workflowscheme has no column of that name.
            if (!Schema.Table("workflowscheme").Column("DontFillIndox").Exists()) this.EmbeddedScript();
        }

        public override void Down()
        {
        }
    }


    [Migration(2000110)]
    [WorkflowEngineMigration("WorkflowServer.Migrations.Updates.2000110_AddColumnDontPreExecute.sql")]
    // ReSharper disable once InconsistentNaming
    public class Migration2000110AddColumnDontPreExecute : Migration
    {
        public override void Up()
        {
            // Versions 2000090 to 2000130 all follow this shape: one column existence check on
            // workflowscheme, then the script only when the column is absent.
            if (!Schema.Table("workflowscheme").Column("DontPreExecute").Exists()) this.EmbeddedScript();
        }

        public override void Down()
        {
        }
    }


    [Migration(2000120)]
    [WorkflowEngineMigration("WorkflowServer.Migrations.Updates.2000120_AddColumnAutoStart.sql")]
    // ReSharper disable once InconsistentNaming
    public class Migration2000120AddColumnAutoStart : Migration
    {
        public override void Up()
        {
            if (!Schema.Table("workflowscheme").Column("AutoStart").Exists()) this.EmbeddedScript();
        }

        public override void Down()
        {
        }
    }


    [Migration(2000130)]
    [WorkflowEngineMigration("WorkflowServer.Migrations.Updates.2000130_AddColumnDefaultForm.sql")]
    // ReSharper disable once InconsistentNaming
    public class Migration2000130AddColumnDefaultForm : Migration
    {
        public override void Up()
        {
            if (!Schema.Table("workflowscheme").Column("DefaultForm").Exists()) this.EmbeddedScript();
        }

        public override void Down()
        {
        }
    }


    /// <summary>
    /// From this version through 2000190 there are no guards, so each Up calls EmbeddedScript
    /// whenever the runner reaches its version.
    /// </summary>
    [Migration(2000140)]
    [WorkflowEngineMigration("WorkflowServer.Migrations.Updates.2000140_WorkflowServerLogs.sql")]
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
    [WorkflowEngineMigration("WorkflowServer.Migrations.Updates.2000150_WorkflowServerUser.sql")]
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


    [Migration(2000160)]
    [WorkflowEngineMigration("WorkflowServer.Migrations.Updates.2000160_WorkflowServerUserCredential.sql")]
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
    [WorkflowEngineMigration("WorkflowServer.Migrations.Updates.2000170_WorkflowServerProcessLogs.sql")]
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

    /// <summary>
    /// Shares the WorkflowReportByTransitions base name with version 2000070 but has its own
    /// version and resource path. The runner treats the two as separate migrations and runs 2000070
    /// first, so a database already at 2000070 still receives this one.
    /// </summary>
    [Migration(2000180)]
    [WorkflowEngineMigration("WorkflowServer.Migrations.Updates.2000180_WorkflowReportByTransitions.sql")]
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

    /// <summary>
    /// Pairs with 2000080 the same way 2000180 pairs with 2000070: same base name, a distinct
    /// version and resource, and it runs after the earlier one.
    /// </summary>
    [Migration(2000190)]
    [WorkflowEngineMigration("WorkflowServer.Migrations.Updates.2000190_WorkflowReportByStats.sql")]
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
