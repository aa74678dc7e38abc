using Npgsql;
using NpgsqlTypes;
using RenvoVio.Workflow.Migrator;
using RenvoVio.Workflow.PostgreSQL.Tests;
using RenvoVio.WorkflowServer.Model.Entity;
using RenvoVio.WorkflowServer.Model.PostgreSQL;
using WorkflowServer.Migrator.PostgreSQL.Migrations;
using Xunit;

namespace RenvoVio.WorkflowServer.Tests;

/// <summary>
/// The server's process history table object on PostgreSQL: its "Order" column is virtual, so
/// writes leave it to the column's identity.
/// </summary>
public class ProcessHistoryTableTests : IClassFixture<PostgresFixture>
{
    private readonly PostgresFixture _fixture;

    public ProcessHistoryTableTests(PostgresFixture fixture)
    {
        _fixture = fixture;
        // The server migrations are applied on top of the fixture's schema once per test on the
        // shared database.
        _fixture.Runtime.RunCustomMigration(typeof(Migration2000010WorkflowServer).Assembly);
    }

    [Fact]
    public async Task VirtualOrderColumnIsLeftOutOfWrites()
    {
        var table = new WorkflowServerProcessHistory(_fixture.SchemaName, _fixture.Provider.GlobalCommandTimeout);
        var processId = Guid.NewGuid();
        var rows = new[] { "Draft", "Review" }
            .Select(state => new WorkflowServerProcessHistoryEntity { Id = Guid.NewGuid(), ProcessId = processId, InitialState = state }).ToList();
        await using var connection = _fixture.Provider.OpenConnection();
        foreach (var row in rows)
            Assert.Equal(1, await table.InsertAsync(connection, row));
        rows[0].Command = "Submit";
        // The update changes only Command, and it must leave Order alone too.
        Assert.Equal(1, await table.UpdateAsync(connection, rows[0]));

        var stored = await table.SelectAsync(connection, $"SELECT * FROM {table.ObjectName} WHERE \"ProcessId\" = @processId ORDER BY \"Order\"",
            new NpgsqlParameter("processId", NpgsqlDbType.Uuid) { Value = processId });

        Assert.Equal(new[] { ("Draft", "Submit"), ("Review", null) }, stored.Select(h => (h.InitialState, h.Command)));
        // Orders that are positive and rise in insert order show that the identity assigned them.
        Assert.True(stored[0].Order > 0 && stored[1].Order > stored[0].Order);
    }
}
