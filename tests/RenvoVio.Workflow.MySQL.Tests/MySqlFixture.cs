using System;
using MySqlConnector;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Migrator;

namespace RenvoVio.Workflow.MySQL.Tests;

/// <summary>
/// A MySQLProvider on a database of its own on the test server, migrated as the runtime does
/// (RunMigrations). Use it as IClassFixture&lt;MySqlFixture&gt;: one database per test class, dropped
/// when the class has run. The connection string comes from WORKFLOW_TEST_MYSQL; its user may
/// create databases named workflow_test_...
/// </summary>
public class MySqlFixture : IDisposable
{
    public const string ConnectionStringVariable = "WORKFLOW_TEST_MYSQL";

    public MySqlFixture()
    {
        ServerConnectionString = GetConnectionString();
        DatabaseName = "workflow_test_" + Guid.NewGuid().ToString("N").Substring(0, 16);
        Execute($"CREATE DATABASE `{DatabaseName}`");
        ConnectionString = new MySqlConnectionStringBuilder(ServerConnectionString) { Database = DatabaseName }.ConnectionString;

        Provider = CreateProvider();
        Runtime = new WorkflowRuntime(Guid.NewGuid()).WithPersistenceProvider(Provider);
        Provider.Init(Runtime);
        Runtime.RunMigrations();
    }

    /// <summary>
    /// The variable's connection string, to the shared test database.
    /// </summary>
    public string ServerConnectionString { get; }

    /// <summary>
    /// The fixture's own database, where the migrations created the engine tables.
    /// </summary>
    public string DatabaseName { get; }

    public string ConnectionString { get; }

    public MySQLProvider Provider { get; }

    /// <summary>
    /// A runtime bound to Provider (no builder, not started).
    /// </summary>
    public WorkflowRuntime Runtime { get; }

    /// <summary>
    /// A new provider on the fixture's database, for tests that need a second instance or other options.
    /// </summary>
    public MySQLProvider CreateProvider(Action<PersistenceProviderOptions> configure = null)
    {
        var options = new PersistenceProviderOptions(ConnectionString);
        configure?.Invoke(options);
        return new MySQLProvider(options);
    }

    /// <summary>
    /// The test server's connection string; fails, rather than skips, when the variable is not set.
    /// </summary>
    public static string GetConnectionString()
    {
        var connectionString = Environment.GetEnvironmentVariable(ConnectionStringVariable);
        if (string.IsNullOrWhiteSpace(connectionString))
            throw new InvalidOperationException($"Set {ConnectionStringVariable} to the test MySQL/MariaDB connection string.");
        return connectionString;
    }

    private void Execute(string sql)
    {
        using var connection = new MySqlConnection(ServerConnectionString);
        connection.Open();
        using var command = new MySqlCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    public void Dispose()
    {
        Execute($"DROP DATABASE IF EXISTS `{DatabaseName}`");
    }
}
