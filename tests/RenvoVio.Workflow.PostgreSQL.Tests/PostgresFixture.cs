using System;
using Npgsql;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Migrator;

namespace RenvoVio.Workflow.PostgreSQL.Tests;

/// <summary>
/// A PostgreSQLProvider on a schema of its own in the test database, migrated as the runtime does
/// (RunMigrations). Use it as IClassFixture&lt;PostgresFixture&gt;: one schema per test class, dropped
/// when the class has run. The connection string comes from WORKFLOW_TEST_POSTGRES.
/// </summary>
public class PostgresFixture : IDisposable
{
    public const string ConnectionStringVariable = "WORKFLOW_TEST_POSTGRES";

    public PostgresFixture()
    {
        ConnectionString = GetConnectionString();
        SchemaName = "wf_test_" + Guid.NewGuid().ToString("N").Substring(0, 16);

        using (var connection = new NpgsqlConnection(ConnectionString))
        {
            connection.Open();
            using var command = new NpgsqlCommand($"CREATE SCHEMA IF NOT EXISTS \"{SchemaName}\"", connection);
            command.ExecuteNonQuery();
        }

        Provider = CreateProvider();
        Runtime = new WorkflowRuntime(Guid.NewGuid()).WithPersistenceProvider(Provider);
        Provider.Init(Runtime);
        Runtime.RunMigrations();
    }

    public string ConnectionString { get; }

    /// <summary>
    /// The fixture's own schema, where the migrations created the engine tables.
    /// </summary>
    public string SchemaName { get; }

    public PostgreSQLProvider Provider { get; }

    /// <summary>
    /// A runtime bound to Provider (no builder, not started).
    /// </summary>
    public WorkflowRuntime Runtime { get; }

    /// <summary>
    /// A new provider on the fixture's schema, for tests that need a second instance or other options.
    /// </summary>
    public PostgreSQLProvider CreateProvider(Action<PersistenceProviderOptions> configure = null)
    {
        var options = new PersistenceProviderOptions(ConnectionString) { SchemaName = SchemaName };
        configure?.Invoke(options);
        return new PostgreSQLProvider(options);
    }

    /// <summary>
    /// The test database's connection string; fails, rather than skips, when the variable is not set.
    /// </summary>
    public static string GetConnectionString()
    {
        var connectionString = Environment.GetEnvironmentVariable(ConnectionStringVariable);
        if (string.IsNullOrWhiteSpace(connectionString))
            throw new InvalidOperationException($"Set {ConnectionStringVariable} to the test PostgreSQL connection string.");
        return connectionString;
    }

    public void Dispose()
    {
        using var connection = new NpgsqlConnection(ConnectionString);
        connection.Open();
        using var command = new NpgsqlCommand($"DROP SCHEMA IF EXISTS \"{SchemaName}\" CASCADE", connection);
        command.ExecuteNonQuery();
    }
}
