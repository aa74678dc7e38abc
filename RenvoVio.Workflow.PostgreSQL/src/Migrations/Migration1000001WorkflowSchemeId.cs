using FluentMigrator;
using RenvoVio.Workflow.Migrator;

namespace RenvoVio.Workflow.PostgreSQL.Migrations
{
    /// <summary>
    /// Gives designer schemes the Id the Workflow API's data operations key a scheme's JSON by
    /// (SchemeEntity.Id); the engine itself keys them by Code and leaves it empty.
    /// </summary>
    [Migration(1_000_001, "WorkflowSchemeId")]
    [WorkflowEngineMigration(ScriptName)]
    public class Migration1000001WorkflowSchemeId : Migration
    {
        /// <summary>
        /// Manifest name of the embedded script (src/Scripts/1000001_WorkflowSchemeId.sql).
        /// </summary>
        public const string ScriptName = "RenvoVio.Workflow.PostgreSQL.Scripts.1000001_WorkflowSchemeId.sql";

        public override void Up()
        {
            this.EmbeddedScript();
        }

        /// <summary>
        /// Left empty: the column may hold the API's scheme ids, which a rollback would lose.
        /// </summary>
        public override void Down()
        {
        }
    }
}
