using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using FluentMigrator;
using FluentMigrator.Infrastructure;
using FluentMigrator.Runner;
using FluentMigrator.Runner.Initialization;
using Microsoft.Extensions.DependencyInjection;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Migrator;
using RenvoVio.Workflow.Oracle.Migrations;
using Xunit;

namespace RenvoVio.Workflow.Oracle.Tests;

/// <summary>
/// The engine schema script as the migrator and FluentMigrator's runner look for it.
/// </summary>
public class EngineMigrationTests
{
    [Fact]
    public void EngineScriptIsFoundByItsNameAndRunsInTheProviderSchema()
    {
        // Migrator.GetMigrationSql reads the script by the exact manifest name of the attribute.
        var scriptName = typeof(Migration1000000WorkflowEngine).GetCustomAttribute<WorkflowEngineMigrationAttribute>()!.Script;
        using (var stream = typeof(OracleProvider).Assembly.GetManifestResourceStream(scriptName))
        {
            Assert.NotNull(stream);
        }

        // The runner is configured by the provider, as RunMigrations does, and the script is
        // handed to a processor that keeps the SQL instead of sending it to a server.
        var provider = new OracleProvider(new PersistenceProviderOptions("Data Source=127.0.0.1/none") { SchemaName = "tenant1" });
        using var services = new ServiceCollection()
            .AddFluentMigratorCore()
            .ConfigureRunner(builder => provider.ConfigureMigrations(builder))
            .BuildServiceProvider(false);
        using var scope = services.CreateScope();

        var migrations = scope.ServiceProvider.GetRequiredService<IMigrationInformationLoader>().LoadMigrations();
        var migration = Assert.Single(migrations.Values);
        Assert.Equal(1_000_000, migration.Version);

        var context = new MigrationContext(null, scope.ServiceProvider, null);
        migration.Migration.GetUpExpressions(context);
        var processor = DispatchProxy.Create<IMigrationProcessor, CapturingProcessor>();
        foreach (var expression in context.Expressions)
        {
            expression.ExecuteWith(processor);
        }

        // The short names the callers use, in the upper-cased schema of the provider.
        var sql = string.Join("\n", ((CapturingProcessor)(object)processor).Executed);
        Assert.Contains("CREATE TABLE TENANT1.WORKFLOWPROCESSINSTANCE (", sql);
        Assert.Contains("CREATE TABLE TENANT1.WORKFLOWPROCESSINSTANCES (", sql);
        Assert.Contains("CREATE TABLE TENANT1.WORKFLOWPROCESSTRANSITIONH (", sql);
        Assert.Contains("LOCKFLAG RAW(16) NOT NULL", sql);
        Assert.DoesNotContain("$(schema)", sql);

        // FluentMigrator's Oracle processor cuts the script at semicolons outside PL/SQL blocks;
        // each piece it sends must be one whole block (a DECLARE before BEGIN would glue blocks).
        var split = (List<string>)typeof(FluentMigrator.Runner.Processors.Oracle.OracleProcessorBase).Assembly
            .GetType("FluentMigrator.Runner.Processors.Oracle.OracleSqlParser")!
            .GetMethod("SplitOracleSqlStatements", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, new object[] { sql })!;
        Assert.Equal(Regex.Matches(sql, "EXECUTE IMMEDIATE").Count, split.Count);
        Assert.All(split, block => Assert.Matches(@"^(--[^\n]*\n|\s)*BEGIN\s+EXECUTE IMMEDIATE '[^;]+';\s+EXCEPTION[\s\S]+END;$", block));
    }

    /// <summary>
    /// A migration processor that records the SQL it is asked to execute.
    /// </summary>
    public class CapturingProcessor : DispatchProxy
    {
        public List<string> Executed { get; } = new();

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            if (targetMethod?.Name == nameof(IMigrationProcessor.Execute) && args?.FirstOrDefault() is string sql)
            {
                Executed.Add(sql);
            }

            return null;
        }
    }
}
