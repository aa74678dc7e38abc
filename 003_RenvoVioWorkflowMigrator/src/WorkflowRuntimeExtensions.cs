using System.Collections.Generic;
using System.Reflection;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Migrator
{
    /// <summary>
    /// WorkflowRuntime extensions
    /// </summary>
    public static class WorkflowRuntimeExtensions
    {
        /// <summary>
        /// Launch migration
        /// </summary>
        /// <param name="runtime">WorkflowRuntime</param>
        /// <returns>WorkflowRuntime</returns>
        public static WorkflowRuntime RunMigrations(this WorkflowRuntime runtime)
        {
            // Runs the migrations and returns the same runtime so the call can be chained while
            // configuring it.
            Migrator.MigrateUp(runtime);
            return runtime;
        }

        /// <summary>
        /// Launch custom migration
        /// </summary>
        /// <param name="runtime">WorkflowRuntime</param>
        /// <param name="assembly">Assembly matched by its contents</param>
        /// <returns>WorkflowRuntime</returns>
        public static WorkflowRuntime RunCustomMigration(this WorkflowRuntime runtime, Assembly assembly)
        {
            // The assembly is passed to the persistence provider's ConfigureMigrations; nothing is
            // migrated from it unless the provider implements IMigratable.
            Migrator.CustomMigrateUp(runtime, assembly);
            return runtime;
        }
        
        /// <summary>
        /// Return unapplied migration scripts
        /// </summary>
        /// <param name="runtime">WorkflowRuntime</param>
        /// <param name="scanIn">Assembly matched by its contents</param>
        /// <returns>List of names unapplied migration scripts</returns>
        public static IEnumerable<string> GetUnappliedMigrationNames(this WorkflowRuntime runtime, Assembly? scanIn = null)
            => Migrator.GetUnappliedMigrationNames(runtime, scanIn);

        /// <summary>
        /// Returns the names of all migration scripts
        /// </summary>
        /// <param name="runtime">WorkflowRuntime</param>
        /// <param name="scanIn">Assembly matched by its contents</param>
        /// <returns>List of names of all migration scripts</returns>
        public static IEnumerable<string> GetMigrationNames(this WorkflowRuntime runtime, Assembly? scanIn = null)
            => Migrator.GetMigrationNames(runtime, scanIn);

        /// <summary>
        /// Returns the SQL-script code
        /// </summary>
        /// <param name="runtime">WorkflowRuntime</param>
        /// <param name="scriptName">Script name</param>
        /// <param name="scanIn">Assembly matched by its contents</param>
        public static string GetMigrationSql(this WorkflowRuntime runtime, string scriptName, Assembly? scanIn = null)
            => Migrator.GetMigrationSql(runtime, scriptName, scanIn);

        /// <summary>
        /// Returns information about all migrations
        /// </summary>
        /// <param name="runtime">WorkflowRuntime</param>
        /// <param name="scanIn">Assembly matched by its contents</param>
        public static IReadOnlyList<MigrationInfo> GetMigrations(this WorkflowRuntime runtime, Assembly? scanIn = null)
            => Migrator.GetMigrations(runtime, scanIn);
    }
}
