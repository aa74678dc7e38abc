/*
 * Collects the SQL that the server migration assembly sends for an SQL Server provider whose
 * schema is srv, with no server involved. The provider configures a FluentMigrator runner, the
 * single migration builds its up expressions, and the one expression runs against a proxy
 * processor that records the SQL.
 */
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using FluentMigrator;
using FluentMigrator.Infrastructure;
using FluentMigrator.Runner;
using FluentMigrator.Runner.Initialization;
using Microsoft.Extensions.DependencyInjection;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.DbPersistence;
using WorkflowServer.Migrator.MSSQL.Migrations;
using Xunit;

namespace WorkflowServer.Migrator.Tests;

/// <summary>
/// The SQL that 004's migration sends for a provider whose schema is not dbo (no SQL Server here).
/// </summary>
public class MSSQLServerSchemaTests
{
    [Fact]
    public void ServerObjectsAreCreatedInTheProvidersSchema()
    {
        var provider = new MSSQLProvider(new PersistenceProviderOptions("Server=127.0.0.1;Database=none") { SchemaName = "srv" });
        using var services = new ServiceCollection()
            .AddFluentMigratorCore()
            .ConfigureRunner(builder => provider.ConfigureMigrations(builder, typeof(Migration2000010WorkflowServer).Assembly))
            .BuildServiceProvider(false);
        using var scope = services.CreateScope();
        var context = new MigrationContext(null, scope.ServiceProvider, null);
        scope.ServiceProvider.GetRequiredService<IMigrationInformationLoader>().LoadMigrations().Values.Single().Migration.GetUpExpressions(context);
        var processor = DispatchProxy.Create<IMigrationProcessor, MSSQLServerMigrationTests.CapturingProcessor>();
        // Single requires that the whole script is sent as one expression.
        context.Expressions.Single().ExecuteWith(processor);
        var sql = Assert.Single(((MSSQLServerMigrationTests.CapturingProcessor)(object)processor).Executed);

        Assert.Contains("CREATE TABLE [srv].[WorkflowServerUser]", sql);
        Assert.Contains("CREATE OR ALTER PROCEDURE [srv].[WorkflowReportBySchemes]", sql);
        // The lookbehind finds any bracketed Workflow name not directly preceded by [srv]., so
        // every such object name must carry the provider's schema.
        Assert.Empty(Regex.Matches(sql, @"(?<!\[srv\]\.)\[Workflow\w+\]"));
    }
}
