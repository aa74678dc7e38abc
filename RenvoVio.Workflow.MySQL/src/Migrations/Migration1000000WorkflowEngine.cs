using FluentMigrator;
using RenvoVio.Workflow.Migrator;

namespace RenvoVio.Workflow.MySQL.Migrations
{
    /// <summary>
    /// Creates the engine tables. Engine migrations are numbered from 1_000_000, below the server's
    /// 2_000_000 range; both share the database's version table.
    /// </summary>
    [Migration(1_000_000, "WorkflowEngine")]
    [WorkflowEngineMigration(ScriptName)]
    public class Migration1000000WorkflowEngine : Migration
    {
        /// <summary>
        /// Manifest name of the embedded script (src/Scripts/1000000_WorkflowEngine.sql).
        /// </summary>
        public const string ScriptName = "RenvoVio.Workflow.MySQL.Scripts.1000000_WorkflowEngine.sql";

        public override void Up()
        {
            this.EmbeddedScript();
        }

        /// <summary>
        /// Left empty: the engine tables hold the workflow data and are never dropped by a rollback.
        /// </summary>
        public override void Down()
        {
        }
    }
}
