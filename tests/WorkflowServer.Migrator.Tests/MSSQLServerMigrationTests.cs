using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Infrastructure;
using FluentMigrator.Runner;
using FluentMigrator.Runner.Initialization;
using Microsoft.Extensions.DependencyInjection;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.Workflow.Migrator;
using WorkflowServer.Migrator.MSSQL.Migrations;
using Xunit;

namespace WorkflowServer.Migrator.Tests;

/// <summary>
/// The server script of 004 as the migrator and FluentMigrator's runner look for it (no SQL Server
/// here, so nothing is sent to a server).
/// </summary>
public class MSSQLServerMigrationTests
{
    private static readonly Assembly ServerMigrations = typeof(Migration2000010WorkflowServer).Assembly;

    [Fact]
    public void ServerScriptIsFoundByTheMigratorAndByTheRunnerTheProviderConfigures()
    {
        var provider = new MSSQLProvider(new PersistenceProviderOptions("Server=127.0.0.1;Database=none"));

        // The migrator lists the server migration after the engine one and reads its script by the
        // exact manifest name of its attribute.
        var runtime = new WorkflowRuntime(Guid.NewGuid()).WithPersistenceProvider(provider);
        var migration = runtime.GetMigrations(ServerMigrations).Last();
        Assert.Equal(("WorkflowServer.Migrations.Updates.WorkflowServer.sql", 2000010L), (migration.Name, migration.MigrationVersion));
        Assert.Contains("CREATE OR ALTER PROCEDURE [$(schema)].[WorkflowReportBySchemes]", migration.SqlScript);

        // The runner is configured by the provider for the server assembly, as RunCustomMigration
        // does, and the migration's script is handed to a processor that keeps the SQL.
        using var services = new ServiceCollection()
            .AddFluentMigratorCore()
            .ConfigureRunner(builder => provider.ConfigureMigrations(builder, ServerMigrations))
            .BuildServiceProvider(false);
        using var scope = services.CreateScope();
        var info = Assert.Single(scope.ServiceProvider.GetRequiredService<IMigrationInformationLoader>().LoadMigrations().Values);

        var context = new MigrationContext(null, scope.ServiceProvider, null);
        info.Migration.GetUpExpressions(context);
        var processor = DispatchProxy.Create<IMigrationProcessor, CapturingProcessor>();
        foreach (var expression in context.Expressions)
            expression.ExecuteWith(processor);

        Assert.Equal(migration.SqlScript.Replace("$(schema)", "dbo"), Assert.Single(((CapturingProcessor)(object)processor).Executed));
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
                Executed.Add(sql);

            return null;
        }
    }
}
