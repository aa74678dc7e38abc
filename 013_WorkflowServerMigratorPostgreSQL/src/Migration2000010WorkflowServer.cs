/*
 * Declares a FluentMigrator migration whose upgrade step delegates to EmbeddedScript and whose
 * rollback does nothing.
 */
using RenvoVio.Workflow.Migrator;
using FluentMigrator;

using System.Diagnostics.CodeAnalysis;

namespace WorkflowServer.Migrator.PostgreSQL.Migrations
{    
    /// <summary>
    /// FluentMigrator applies migrations in ascending order of this number; the string argument is
    /// only a description.
    /// </summary>
    [Migration(2_000_0010, "WorkflowServer.Migrations.Updates.WorkflowServer.sql")]
    [WorkflowEngineMigration("WorkflowServer.Migrations.Updates.WorkflowServer.sql")]
    public class Migration2000010WorkflowServer : Migration
    {
        public override void Up()
        {
            this.EmbeddedScript();
        }

        /// <summary>
        /// Empty, so rolling back past this version changes nothing.
        /// </summary>
        public override void Down()
        {
        }
    }
}
