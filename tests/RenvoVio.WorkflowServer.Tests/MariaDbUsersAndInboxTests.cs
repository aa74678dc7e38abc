/*
 * Runs the server on MariaDB under the Mysql provider and checks the admin user list and a
 * role-based inbox. The constructor runs the UUID_TO_BIN.sql script on the fixture's database.
 * xUnit builds a new class instance for each test, so the script runs before every test, while
 * IClassFixture shares the one database between both. One test lists, renames and deletes users
 * through the admin calls; the other submits an instance and expects both Reviewer users in its
 * inbox.
 */
using System.IO;
using MySqlConnector;
using RenvoVio.Workflow.MySQL.Tests;
using RenvoVio.WorkflowServer.Model.Users;
using Xunit;

namespace RenvoVio.WorkflowServer.Tests;

/// <summary>
/// The server on MariaDB (Provider Mysql), its database given the stand-in for MySQL 8's
/// UUID_TO_BIN (stubs/MySQL/UUID_TO_BIN.sql) that the server's user tables call.
/// </summary>
public class MariaDbUsersAndInboxTests : IClassFixture<MySqlFixture>
{
    private readonly MySqlFixture _fixture;

    public MariaDbUsersAndInboxTests(MySqlFixture fixture)
    {
        _fixture = fixture;
        using var connection = new MySqlConnection(fixture.ConnectionString);
        connection.Open();
        using var command = new MySqlCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "UUID_TO_BIN.sql")), connection);
        command.ExecuteNonQuery();
    }

    [Fact]
    public async Task AdminPanelListsEditsAndDeletesUsers()
    {
        await using var server = await ServerOnDatabase.StartAsync("Mysql", _fixture.ConnectionString);
        var runtime = server.Server.WorkflowRuntime;
        var dan = Guid.Parse(await server.CreateUserAsync("dan"));
        var eve = Guid.Parse(await server.CreateUserAsync("eve"));

        // Each new id is looked up with Single, so it must appear exactly once in this page of up
        // to 50 users.
        var listed = (await runtime.GetUsersForAdminAsync(new UserRequest { PageIndex = 1, PageSize = 50 })).Entries;
        Assert.Equal("eve", listed.Single(u => u.Id == eve).Login);
        var edited = listed.Single(u => u.Id == dan);
        edited.Name = "Daniel";
        // The entry from the list is written back whole, with only its name changed.
        await runtime.UpdateUserAsync(edited);
        // The other user goes through the bulk delete, given a one-item array.
        await DatabaseOperations.DeleteUsersAsync(runtime, new[] { eve });

        listed = (await runtime.GetUsersForAdminAsync(new UserRequest { PageIndex = 1, PageSize = 50 })).Entries;
        Assert.DoesNotContain(listed, u => u.Id == eve);
        Assert.Equal("Daniel", listed.Single(u => u.Id == dan).Name);
    }

    [Fact]
    public async Task InboxOfARoleActorIsFilled()
    {
        await using var server = await ServerOnDatabase.StartAsync("Mysql", _fixture.ConnectionString);
        var ann = await server.CreateUserAsync("ann");
        var bob = await server.CreateUserAsync("bob", "Reviewer");
        var carl = await server.CreateUserAsync("carl", "Reviewer");
        var processId = Guid.NewGuid();
        await server.LegacyApiAsync($"createinstance/{processId}?scheme={ServerOnDatabase.SchemeCode}&identityid={ann}");

        await server.LegacyApiAsync($"executecommand/{processId}?command=Submit&identityid={ann}");

        // After Submit, the inbox must hold both Reviewer users, compared item by item against the
        // sorted ids.
        Assert.Equal(new[] { bob, carl }.Order(), await server.InboxAsync(processId));
    }
}
