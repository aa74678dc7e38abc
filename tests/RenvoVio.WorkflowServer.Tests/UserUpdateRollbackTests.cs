/*
 * Starts a server on a fresh MariaDB fixture, creates a user, makes an admin edit of it fail part
 * way, and checks that its stored login survived.
 */
using System.IO;
using MySqlConnector;
using RenvoVio.Workflow.MySQL.Tests;
using RenvoVio.WorkflowServer.Model.Users;
using Xunit;

namespace RenvoVio.WorkflowServer.Tests;

/// <summary>
/// A user edit on MariaDB that fails part way is written all or nothing.
/// </summary>
public class UserUpdateRollbackTests
{
    [Fact]
    public async Task FailedEditKeepsThePasswordLoginItWouldHaveDeleted()
    {
        using var fixture = new MySqlFixture();
        using (var connection = new MySqlConnection(fixture.ConnectionString))
        {
            connection.Open();
            // The script from the test output folder is run on the fixture database before the
            // server starts on it.
            using var command = new MySqlCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "UUID_TO_BIN.sql")), connection);
            command.ExecuteNonQuery();
        }

        await using var server = await ServerOnDatabase.StartAsync("Mysql", fixture.ConnectionString);
        var runtime = server.Server.WorkflowRuntime;
        var dan = Guid.Parse(await server.CreateUserAsync("dan"));
        // Single fails the test unless dan is on the first admin page of 50 users.
        var edited = (await runtime.GetUsersForAdminAsync(new UserRequest { PageIndex = 1, PageSize = 50 })).Entries.Single(u => u.Id == dan);

        // The password login goes, then the domain login, longer than its column, fails.
        edited.Login = null;
        edited.DeleteLoginCredentials = true;
        edited.DomainLogin = new string('d', 300);
        await Assert.ThrowsAnyAsync<Exception>(() => runtime.UpdateUserAsync(edited));

        var stored = (await runtime.GetUsersForAdminAsync(new UserRequest { PageIndex = 1, PageSize = 50 })).Entries.Single(u => u.Id == dan);
        // The login still being dan shows that its deletion was undone.
        Assert.Equal("dan", stored.Login);
    }
}
