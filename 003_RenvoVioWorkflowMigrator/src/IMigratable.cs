using System.Reflection;
using FluentMigrator.Runner;

namespace RenvoVio.Workflow.Migrator
{
    /// <summary>
    /// Provides support for migrator
    /// </summary>
    public interface IMigratable
    {
        /// <summary>
        /// Applies migrations
        /// </summary>
        /// <param name="builder">Migration runner</param>
        /// <param name="assembly">Assembly in which migration scripts are located</param>
        void ConfigureMigrations(
            IMigrationRunnerBuilder builder,
            Assembly? assembly = null);
    }
}
