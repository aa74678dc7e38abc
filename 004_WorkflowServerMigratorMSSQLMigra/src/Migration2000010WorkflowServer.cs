#pragma warning disable CS8981

using FluentMigrator;
using FluentMigrator.Runner.VersionTableInfo;
using RenvoVio.Workflow.Migrator;


namespace WorkflowServer.Migrator.MSSQL.Migrations;

/// <summary>
/// FluentMigrator orders migrations by this number; changing it alters when this runs.
/// </summary>
[Migration(2000010)]
[WorkflowEngineMigration("WorkflowServer.Migrations.Updates.WorkflowServer.sql")]
public class Migration2000010WorkflowServer : Migration
{
    private readonly string _schemaName;

    /// <param name="versionTable">The provider's version table, whose schema the server objects share with the engine tables</param>
    public Migration2000010WorkflowServer(IVersionTableMetaData versionTable)
    {
        _schemaName = string.IsNullOrEmpty(versionTable?.SchemaName) ? "dbo" : versionTable.SchemaName;
    }

    /// <summary>
    /// SQL Server has no search path, so the script names the schema through the $(schema) token.
    /// </summary>
    public override void Up()
    {      
        this.EmbeddedScript(new Dictionary<string, string> { ["schema"] = _schemaName });
    }

    /// <summary>
    /// Rollback is a no-op, so reverting this version leaves the schema unchanged.
    /// </summary>
    public override void Down()
    {
    }
}
