using System;
using System.Collections.Generic;
using FluentMigrator;

namespace RenvoVio.Workflow.Migrator
{
    /// <summary>
    /// Extensions for migrations
    /// </summary>
    public static class MigrationExtensions
    {
        /// <summary>
        /// Extended FluentMigrator Execute method
        /// </summary>
        /// <param name="migration">Migration</param>
        /// <param name="parameters">Values of the script's $(name) tokens, if it has any</param>
        /// <exception cref="ArgumentNullException"></exception>
        public static void EmbeddedScript(this Migration migration, IDictionary<string, string>? parameters = null)
        {
            // The script name comes from the WorkflowEngineMigrationAttribute on the concrete
            // migration type, so one Up method can serve every migration class that carries the
            // attribute.
            string? script =
                ((WorkflowEngineMigrationAttribute?)Attribute.GetCustomAttribute(migration.GetType(),
                    typeof(WorkflowEngineMigrationAttribute)))?.Script;

            // A missing attribute surfaces here instead of reaching FluentMigrator with a null
            // resource name.
            if (script == null)
                throw new ArgumentNullException(nameof(WorkflowEngineMigrationAttribute),
                    "Add the WorkflowEngineMigrationAttribute to the migration");

            // The name must match a manifest resource name in the migration's assembly for
            // FluentMigrator to find the embedded script.
            migration.Execute.EmbeddedScript(script, parameters);
        }
    }
}
