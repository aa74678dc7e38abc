using RenvoVio.Workflow.PostgreSQL.Tests;
using Xunit;

namespace RenvoVio.WorkflowServer.Tests;

/// <summary>
/// Actors and the inbox of the server on PostgreSQL, through its APIs. Each test has a schema of its
/// own, as each stores the document scheme.
/// </summary>
public class ActorsAndInboxTests
{
    [Fact]
    public async Task CheckUserActorIsOfferedItsCommandAlone()
    {
        using var fixture = new PostgresFixture();
        await using var server = await ServerOnDatabase.StartAsync("Postgres", fixture.ConnectionString, fixture.SchemaName);
        var ann = await server.CreateUserAsync("ann");
        var bob = await server.CreateUserAsync("bob");
        var processId = Guid.NewGuid();
        await server.WorkflowApiAsync("rpc/create-instance", new { schemeCode = ServerOnDatabase.SchemeCode, processId, identityId = ann });

        var forAnn = await server.WorkflowApiAsync("rpc/get-available-commands", new { processId, identityIds = new[] { ann } });
        var forBob = await server.WorkflowApiAsync("rpc/get-available-commands", new { processId, identityIds = new[] { bob } });

        Assert.Equal("Submit", Assert.Single(forAnn.GetProperty("availableCommands").EnumerateArray()).GetProperty("name").GetString());
        Assert.Empty(forBob.GetProperty("availableCommands").EnumerateArray());
    }
}
