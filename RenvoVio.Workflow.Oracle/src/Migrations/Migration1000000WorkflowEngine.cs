using System.Collections.Generic;
using FluentMigrator;
using FluentMigrator.Runner.VersionTableInfo;
using RenvoVio.Workflow.Migrator;

namespace RenvoVio.Workflow.Oracle.Migrations
{
    /// <summary>
    /// Creates the engine tables. Engine migrations are numbered from 1_000_000, below the server's
    /// 2_000_000 range; both share the schema's version table.
    /// </summary>
    [Migration(1_000_000, "WorkflowEngine")]
    [WorkflowEngineMigration(ScriptName)]
    public class Migration1000000WorkflowEngine : Migration
    {
        /// <summary>
        /// Manifest name of the embedded script (src/Scripts/1000000_WorkflowEngine.sql).
        /// </summary>
        public const string ScriptName = "RenvoVio.Workflow.Oracle.Scripts.1000000_WorkflowEngine.sql";

        private readonly string _schemaPrefix;

        /// <param name="versionTable">The provider's version table, whose schema the engine tables share</param>
        public Migration1000000WorkflowEngine(IVersionTableMetaData versionTable)
        {
            _schemaPrefix = SchemaPrefix(versionTable?.SchemaName);
        }

        /// <summary>
        /// "SCHEMA." before each name of the script, or nothing for the connected user's schema.
        /// </summary>
        internal static string SchemaPrefix(string schemaName) =>
            string.IsNullOrEmpty(schemaName) ? string.Empty : schemaName.ToUpperInvariant() + ".";

        /// <summary>
        /// The script names the schema through the $(schema) token, which is empty or ends with a dot.
        /// </summary>
        public override void Up()
        {
            Execute.EmbeddedScript(ScriptName, new Dictionary<string, string> { ["schema"] = _schemaPrefix });
        }

        /// <summary>
        /// Left empty: the engine tables hold the workflow data and are never dropped by a rollback.
        /// </summary>
        public override void Down()
        {
        }
    }
}
