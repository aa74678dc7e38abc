/*
 * Runs FluentMigrator migrations for a workflow runtime and reports on its migration scripts. A
 * migration is any type carrying WorkflowEngineMigrationAttribute, taken from the persistence
 * provider's assembly when the provider implements IMigratable, plus an optional extra assembly;
 * the attribute's Script value is both the script's name and the name of its embedded resource.
 * MigrateUp and CustomMigrateUp build a new service container on each call, let the provider
 * configure the runner through ConfigureMigrations, route runner logging to the runtime logger,
 * and run all pending migrations. The query methods read the attributes by reflection, and
 * GetUnappliedMigrationNames also asks the version loader which versions are already applied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Runner;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RenvoVio.Workflow.Core.Logging;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Migrator
{
    /// <summary>
    /// Workflow engine migrator
    /// </summary>
    public static class Migrator
    {
        /// <summary>
        /// Launch migration
        /// </summary>
        /// <param name="runtime">WorkflowRuntime</param>
        public static void MigrateUp(WorkflowRuntime runtime)
        {
            // The container and the scope are disposed when the method returns, so each call gets
            // a new runner and no runner state carries over between calls.
            using var serviceProvider = CreateServices(runtime);
            using var scope = serviceProvider.CreateScope();

            UpdateDatabase(scope.ServiceProvider);
        }

        /// <summary>
        /// Launch custom migration
        /// </summary>
        /// <param name="runtime">WorkflowRuntime</param>
        /// <param name="assembly">Assembly matched by its contents</param>
        public static void CustomMigrateUp(WorkflowRuntime runtime, Assembly assembly)
        {
            // Same path as MigrateUp, except that the assembly is handed to the provider's
            // ConfigureMigrations, which decides how it is used.
            using var serviceProvider = CreateServices(runtime, assembly);
            using var scope = serviceProvider.CreateScope();

            UpdateDatabase(scope.ServiceProvider);
        }

        /// <summary>
        /// Return unapplied migration scripts
        /// </summary>
        /// <param name="runtime">WorkflowRuntime</param>
        /// <param name="scanIn">Assembly matched by its contents</param>
        /// <returns>List of names unapplied migration scripts</returns>
        public static IEnumerable<string> GetUnappliedMigrationNames(WorkflowRuntime runtime,
            Assembly? scanIn = null)
        {
            // GetService returns null when no version loader is registered; the fallback below
            // then treats no version as applied, so every migration that is found is returned.
            var versionLoader = CreateServices(runtime).GetService<IVersionLoader>();

            // For example, if versions 1 and 2 are applied and the assemblies hold migrations 1, 2
            // and 3, only the script name of migration 3 is returned.
            List<long> versions = 
                versionLoader?.VersionInfo.AppliedMigrations().ToList() ?? new List<long>();

            // Both assemblies are filtered the same way; if scanIn is the provider's own assembly,
            // its migrations are added twice and their names appear twice.
            var types = new List<Type>();
            if (runtime.PersistenceProvider is IMigratable migratableProvider)
            {
                var assembly = migratableProvider.GetType().Assembly;
                types
                    .AddRange(ReadAssemblyMigrations(assembly)
                        .Where(m => !versions.Contains(m.GetCustomAttribute<MigrationAttribute>().Version)));
            }
            
            if (scanIn != null)
            {
                types
                    .AddRange(ReadAssemblyMigrations(scanIn)
                        .Where(m => !versions.Contains(m.GetCustomAttribute<MigrationAttribute>().Version)));
            }
            
            // Sorting by version gives the order in which the runner applies them, whatever
            // assembly each came from: versions 3, 1, 2 come out as 1, 2, 3.
            return types
                .OrderBy(m => m.GetCustomAttribute<MigrationAttribute>().Version)
                .Select(m => m.GetCustomAttribute<WorkflowEngineMigrationAttribute>().Script).ToList();
        }

        /// <summary>
        /// Returns the names of all migration scripts
        /// </summary>
        /// <param name="runtime">WorkflowRuntime</param>
        /// <param name="scanIn">Assembly matched by its contents</param>
        /// <returns>List of names of all migration scripts</returns>
        public static IEnumerable<string> GetMigrationNames(WorkflowRuntime runtime, Assembly? scanIn = null)
        {
            // Same gathering as GetUnappliedMigrationNames but with no check against applied
            // versions, so the result does not depend on the database.
            var types = new List<Type>();
            if (runtime.PersistenceProvider is IMigratable migratableProvider)
                types.AddRange(ReadAssemblyMigrations(migratableProvider.GetType().Assembly));

            if (scanIn != null)
                types.AddRange(ReadAssemblyMigrations(scanIn));

            return types
                .OrderBy(m => m.GetCustomAttribute<MigrationAttribute>().Version)
                .Select(m => m.GetCustomAttribute<WorkflowEngineMigrationAttribute>().Script)
                .ToList();
        }

        /// <summary>
        /// Returns the SQL-script code
        /// </summary>
        /// <param name="runtime">WorkflowRuntime</param>
        /// <param name="scriptName">Script name</param>
        /// <param name="scanIn">Assembly matched by its contents</param>
        /// <returns>migration script code</returns>
        public static string GetMigrationSql(WorkflowRuntime runtime, string scriptName, Assembly? scanIn = null)
        {
            // The provider's assembly is searched first, so a resource in scanIn is read only when
            // the provider's assembly has none with that name.
            if (runtime.PersistenceProvider is IMigratable migratableProvider)
            {
                var script = ReadAssemblyScript(scriptName, migratableProvider.GetType().Assembly);
                if (script != null) return script;
            }

            // An empty string, not null, is returned when neither assembly holds the script or
            // scanIn is null.
            return ReadAssemblyScript(scriptName, scanIn) ?? string.Empty;
        }

        /// <summary>
        /// Returns information about all migrations
        /// </summary>
        /// <param name="runtime">WorkflowRuntime</param>
        /// <param name="scanIn">Assembly matched by its contents</param>
        /// <returns>Information about all migrations</returns>
        public static IReadOnlyList<MigrationInfo> GetMigrations(WorkflowRuntime runtime, Assembly? scanIn = null)
        {
            var migrations = new List<Type>();
            // Kept outside the loop so that each script can be looked up in the provider's
            // assembly before scanIn.
            Assembly? migratableAssembly = null;

            if (runtime.PersistenceProvider is IMigratable migratableProvider)
            {
                migratableAssembly = migratableProvider.GetType().Assembly;
                migrations.AddRange(ReadAssemblyMigrations(migratableAssembly));
            }

            if (scanIn != null)
                migrations.AddRange(ReadAssemblyMigrations(scanIn));

            return migrations
                .Select(migration =>
                {
                    var version = migration.GetCustomAttribute<MigrationAttribute>().Version;
                    WorkflowEngineMigrationAttribute attr = migration.GetCustomAttribute<WorkflowEngineMigrationAttribute>();
                    var productVersionAttr = migration.GetCustomAttribute<ProductVersionAttribute>();

                    // No provider assembly means the lookup goes straight to scanIn.
                    var script = migratableAssembly != null
                        ? ReadAssemblyScript(attr.Script, migratableAssembly)
                        : null;

                    if (script == null)
                    {
                        // If neither assembly holds the resource, the empty string makes the
                        // MigrationInfo constructor throw ArgumentNullException, and the whole
                        // call fails.
                        script = ReadAssemblyScript(attr.Script, scanIn) ?? string.Empty;
                    }

                    // The script name doubles as the migration name; product name and version stay
                    // null when the type has no ProductVersionAttribute.
                    return new MigrationInfo(attr.Script, version, script, productVersionAttr?.ProductName, productVersionAttr?.ProductVersion);
                })
                .OrderBy(m => m.MigrationVersion)
                .ToList();
        }

        /// <summary>
        /// A null assembly yields an empty list; the attribute type must match exactly, so a type
        /// marked only with a subclass of WorkflowEngineMigrationAttribute is not counted.
        /// </summary>
        private static IEnumerable<Type> ReadAssemblyMigrations(Assembly assembly) =>
            assembly?.GetTypes()
                .Where(
                    t => t.CustomAttributes.Any(
                        a => a.AttributeType == typeof(WorkflowEngineMigrationAttribute))).ToList() ?? new List<Type>();

        /// <summary>
        /// The resource name must equal the manifest resource name exactly; null is returned when
        /// the assembly is null or has no such resource, and the stream is disposed after reading.
        /// </summary>
        private static string? ReadAssemblyScript(string scriptName, Assembly? assembly = null)
        {
            using var stream = assembly?.GetManifestResourceStream(scriptName);
            if (stream == null) return null;
            using var streamReader = new StreamReader(stream);
            return streamReader.ReadToEnd();
        }

        /// <summary>
        /// Logging is registered only when the runtime has a logger; the Trace minimum lets every
        /// level through to MigratorLoggerAdapter, which maps the levels itself.
        /// </summary>
        private static IServiceCollection AddLogging(this IServiceCollection serviceCollection, WorkflowRuntime runtime)
        {
            if (runtime.Logger != null)
            {
                serviceCollection.AddLogging(lb =>
                {
                    lb.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Trace);
                    lb.AddProvider(new MigratorLoggerProvider(runtime.Logger));
                });
            }

            return serviceCollection;
        }

        /// <summary>
        /// ConfigureMigrations is where the provider sets up the runner; when the provider is not
        /// IMigratable, this code adds no runner configuration. Passing false turns off scope
        /// validation.
        /// </summary>
        private static ServiceProvider CreateServices(WorkflowRuntime runtime)
        {
            return new ServiceCollection()
                .AddFluentMigratorCore()
                .AddLogging(runtime)
                .ConfigureRunner(
                    rb =>
                    {
                        if (runtime.PersistenceProvider is IMigratable migratableProvider)
                        {
                            migratableProvider.ConfigureMigrations(rb);
                        }
                    })
                .BuildServiceProvider(false);
        }

        /// <summary>
        /// Differs from the other overload only in passing the assembly on to ConfigureMigrations.
        /// </summary>
        private static ServiceProvider CreateServices(WorkflowRuntime runtime, Assembly migration)
        {
            return new ServiceCollection()
                .AddFluentMigratorCore()
                .AddLogging(runtime)
                .ConfigureRunner(
                    rb =>
                    {
                        if (runtime.PersistenceProvider is IMigratable migratableProvider)
                        {
                            migratableProvider.ConfigureMigrations(rb, migration);
                        }
                    })
                .BuildServiceProvider(false);
        }

        /// <summary>
        /// GetRequiredService throws InvalidOperationException when no runner is registered;
        /// MigrateUp applies every migration the configured runner finds that is not yet applied.
        /// </summary>
        private static void UpdateDatabase(IServiceProvider serviceProvider)
        {
            var runner = serviceProvider.GetRequiredService<IMigrationRunner>();
            runner.MigrateUp();
        }
    }
}
