/*
 * Drives the server over its HTTP APIs, on a fresh PostgreSQL schema per test, and checks who is
 * offered commands and who sits in an instance's inbox. The expected actors follow the server's
 * test scheme: its Submit command goes to the user who created the instance, and the next step
 * goes to users with the Reviewer role. Instances are created through either the JSON rpc routes
 * or the legacy query-string routes.
 */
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
        // The creator's id is sent with the create call; the asserts below expect only that user
        // to be offered Submit.
        await server.WorkflowApiAsync("rpc/create-instance", new { schemeCode = ServerOnDatabase.SchemeCode, processId, identityId = ann });

        var forAnn = await server.WorkflowApiAsync("rpc/get-available-commands", new { processId, identityIds = new[] { ann } });
        var forBob = await server.WorkflowApiAsync("rpc/get-available-commands", new { processId, identityIds = new[] { bob } });

        Assert.Equal("Submit", Assert.Single(forAnn.GetProperty("availableCommands").EnumerateArray()).GetProperty("name").GetString());
        Assert.Empty(forBob.GetProperty("availableCommands").EnumerateArray());
    }

    [Fact]
    public async Task InboxHoldsTheCurrentActorsAfterEachCommand()
    {
        using var fixture = new PostgresFixture();
        await using var server = await ServerOnDatabase.StartAsync("Postgres", fixture.ConnectionString, fixture.SchemaName);
        var ann = await server.CreateUserAsync("ann");
        var bob = await server.CreateUserAsync("bob", "Reviewer");
        var carl = await server.CreateUserAsync("carl", "Reviewer");
        var processId = Guid.NewGuid();
        await server.LegacyApiAsync($"createinstance/{processId}?scheme={ServerOnDatabase.SchemeCode}&identityid={ann}");
        // Sorted because Assert.Equal compares the sequences item by item, in order.
        var reviewers = new[] { bob, carl }.Order().ToArray();

        Assert.Equal(new[] { ann }, await server.InboxAsync(processId));
        await server.LegacyApiAsync($"executecommand/{processId}?command=Submit&identityid={ann}");
        // After Submit, the inbox moves from the creator to both Reviewer users.
        Assert.Equal(reviewers, await server.InboxAsync(processId));
        await server.LegacyApiAsync($"executecommand/{processId}?command=Approve&identityid={bob}");
        // One reviewer's Approve leaves the inbox empty for the other reviewer as well.
        Assert.Empty(await server.InboxAsync(processId));
    }
}
