/*
 * Exercises the server's WorkflowServerProcessHistory table object on PostgreSQL after the server
 * migrations are applied to a fixture schema. The first test writes and reads rows directly
 * through the table's InsertAsync, UpdateAsync and SelectAsync on a provider connection. The
 * second starts a server over its own schema, drives an instance through the server's HTTP APIs,
 * and reads back the history row with the same table object.
 */
using Npgsql;
using NpgsqlTypes;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Migrator;
using RenvoVio.Workflow.PostgreSQL.Tests;
using RenvoVio.WorkflowServer.Model.Entity;
using RenvoVio.WorkflowServer.Model.PostgreSQL;
using WorkflowServer.Migrator.PostgreSQL.Migrations;
using Xunit;

namespace RenvoVio.WorkflowServer.Tests;

/// <summary>
/// The server's process history table on PostgreSQL: its "Order" column is virtual, so writes
/// leave it to the column's identity; a command stamps the row its pre-execution wrote.
/// </summary>
public class ProcessHistoryTableTests : IClassFixture<PostgresFixture>
{
    private readonly PostgresFixture _fixture;

    public ProcessHistoryTableTests(PostgresFixture fixture)
    {
        _fixture = fixture;
        // xUnit builds the class once per test, so from the second test on this runs against an
        // already migrated schema.
        _fixture.Runtime.RunCustomMigration(typeof(Migration2000010WorkflowServer).Assembly);
    }

    [Fact]
    public async Task VirtualOrderColumnIsLeftOutOfWrites()
    {
        // Bound to the fixture's schema and the provider's command timeout, as the server would
        // build it.
        var table = new WorkflowServerProcessHistory(_fixture.SchemaName, _fixture.Provider.GlobalCommandTimeout);
        var processId = Guid.NewGuid();
        var rows = new[] { "Draft", "Review" }
            .Select(state => new WorkflowServerProcessHistoryEntity { Id = Guid.NewGuid(), ProcessId = processId, InitialState = state }).ToList();
        await using var connection = _fixture.Provider.OpenConnection();
        // Order is not set on the entities, so the database's identity assigns it; each insert
        // affects exactly one row.
        foreach (var row in rows)
            Assert.Equal(1, await table.InsertAsync(connection, row));
        rows[0].Command = "Submit";
        // The update rewrites the first row's Command and must affect one row while leaving its
        // Order alone.
        Assert.Equal(1, await table.UpdateAsync(connection, rows[0]));

        // Sorting by the identity-assigned Order returns the rows in insertion order.
        var stored = await table.SelectAsync(connection, $"SELECT * FROM {table.ObjectName} WHERE \"ProcessId\" = @processId ORDER BY \"Order\"",
            new NpgsqlParameter("processId", NpgsqlDbType.Uuid) { Value = processId });

        Assert.Equal(new[] { ("Draft", "Submit"), ("Review", null) }, stored.Select(h => (h.InitialState, h.Command)));
        // Order values come back from the database, positive and increasing in insertion order.
        Assert.True(stored[0].Order > 0 && stored[1].Order > stored[0].Order);
    }

    [Fact]
    public async Task CommandBetweenActivitiesWithoutStatesStampsThePendingRow()
    {
        // The activities have no State attribute. End's pre-execution writes a history row, and
        // End's implementation updates it when the transition runs. Only ann may run Go.
        const string scheme = """
            <Process Name="Stateless">
              <Actors><Actor Name="Author" Rule="CheckUser" Value="ann" /></Actors>
              <Commands><Command Name="Go" /></Commands>
              <Activities>
                <Activity Name="Start" IsInitial="true" />
                <Activity Name="End" IsFinal="true">
                  <Implementation><ActionRef Order="1" NameRef="UpdateProcessHistory" /></Implementation>
                  <PreExecutionImplementation><ActionRef Order="1" NameRef="WriteProcessHistory" /></PreExecutionImplementation>
                </Activity>
              </Activities>
              <Transitions>
                <Transition Name="Go" From="Start" To="End" Classifier="Direct">
                  <Restrictions><Restriction Type="Allow" NameRef="Author" /></Restrictions>
                  <Triggers><Trigger Type="Command" NameRef="Go" /></Triggers>
                  <Conditions><Condition Type="Always" /></Conditions>
                </Transition>
              </Transitions>
            </Process>
            """;
        // A separate schema for the started server, dropped when the test ends.
        using var fixture = new PostgresFixture();
        await using var server = await ServerOnDatabase.StartAsync("Postgres", fixture.ConnectionString, fixture.SchemaName);
        await ((IWorkflowProvider)server.Runtime.PersistenceProvider).SaveSchemeAsync("Stateless", false, null, scheme, null, null);
        // The returned identity is passed as identityId and must satisfy the Author restriction
        // for Go to run.
        var ann = await server.CreateUserAsync("ann");
        var processId = Guid.NewGuid();
        await server.WorkflowApiAsync("rpc/create-instance", new { schemeCode = "Stateless", processId, identityId = ann });
        // Pre-execution runs WriteProcessHistory for End, leaving a pending row with no command
        // before any command is executed.
        await server.WorkflowApiAsync("rpc/pre-execute-from-current-activity", new { processId });
        await server.LegacyApiAsync($"executecommand/{processId}?command=Go&identityid={ann}");

        var table = new WorkflowServerProcessHistory(fixture.SchemaName, fixture.Provider.GlobalCommandTimeout);
        await using var connection = fixture.Provider.OpenConnection();
        var stored = await table.SelectAsync(connection, $"SELECT * FROM {table.ObjectName} WHERE \"ProcessId\" = @processId",
            new NpgsqlParameter("processId", NpgsqlDbType.Uuid) { Value = processId });

        // The command stamps the pending row instead of adding one, so exactly one row exists;
        // with no states declared, it carries the activity names.
        var row = Assert.Single(stored);
        Assert.Equal(("Start", "End", "Go"), (row.InitialState, row.DestinationState, row.Command));
        Assert.NotNull(row.TransitionTime);
    }
}
