/*
 * Keeps FluentMigrator's default version table settings but puts the table in a schema chosen by
 * the caller.
 */
using FluentMigrator.Runner.Conventions;
using FluentMigrator.Runner.Initialization;
using FluentMigrator.Runner.VersionTableInfo;
using Microsoft.Extensions.Options;

namespace RenvoVio.Workflow.Migrator
{
    sealed class VersionTableMetaData : DefaultVersionTableMetaData
    {
        public VersionTableMetaData(IConventionSet conventionSet, IOptions<RunnerOptions> runnerOptions, string schemaName) 
            : base(conventionSet, runnerOptions)
        {
            // Set after the base constructor has run, so this value replaces the schema the base
            // set.
            SchemaName = schemaName;
        }
    }
}
