#pragma warning disable CS8981

using FluentMigrator;
using RenvoVio.Workflow.Migrator;


namespace WorkflowServer.Migrator.MSSQL.Migrations;

/// <summary>
/// FluentMigrator orders migrations by this number; changing it alters when this runs.
/// </summary>
[Migration(2000010)]
[WorkflowEngineMigration("WorkflowServer.Migrations.Updates.WorkflowServer.sql")]
public class Migration2000010WorkflowServer : Migration
{
    public override void Up()
    {      
        this.EmbeddedScript();
    }

    /// <summary>
    /// Rollback is a no-op, so reverting this version leaves the schema unchanged.
    /// </summary>
    public override void Down()
    {
    }
}
