/*
 * Checks that the instance list query applies several filters together, on PostgreSQL and on
 * MySQL. Each test makes two instances of the server's test scheme with the persistent parameters
 * Amount and Count. It then asks for the Id and Amount columns under a filter list, where each
 * filter is a dictionary with a column, a value and an optional comparison term. Only the big
 * instance meets every filter, so exactly one row with its id must come back.
 */
using System.IO;
using MySqlConnector;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.MySQL.Tests;
using RenvoVio.Workflow.PostgreSQL.Tests;
using Xunit;

namespace RenvoVio.WorkflowServer.Tests;

/// <summary>
/// The instance list (DatabaseOperations.GetInstancesAsync) filtered on several columns at once:
/// a displayed process parameter, one that is not displayed and a system column filtered twice.
/// </summary>
public class InstanceListFilterTests
{
    [Fact]
    public async Task PostgresFiltersOnDisplayedAndOtherParametersAfterTheFirstFilter()
    {
        using var fixture = new PostgresFixture();
        await using var server = await ServerOnDatabase.StartAsync("Postgres", fixture.ConnectionString, fixture.SchemaName);
        var (big, _) = await CreateTwoInstancesAsync(server);

        // Traced: big has Amount big and Count 7, small has small and 3. The StateName filter must
        // pass big. The Amount filter keeps out small, and Count > 5 passes 7 but not 3. Amount <>
        // null holds for big, which leaves one row.
        var found = await DatabaseOperations.GetInstancesAsync(server.Runtime, new DatabaseOperationsInstanceOptions
        {
            Columns = new[] { "Id", "Amount" },
            Filter = new List<Dictionary<string, object>>
            {
                new() { ["column"] = "StateName", ["value"] = "Draft" },
                new() { ["column"] = "Amount", ["value"] = "big" },
                new() { ["column"] = "Count", ["term"] = ">", ["value"] = 5 },
                new() { ["column"] = "Amount", ["term"] = "<>", ["value"] = null }
            }
        });

        Assert.Equal(big, Assert.Single(found.items)["Id"]);
    }

    [Fact]
    public async Task MySqlFiltersTwiceOnASystemColumnAndOnADisplayedParameterAfterTheFirstFilter()
    {
        using var fixture = new MySqlFixture();
        // The UUID_TO_BIN.sql script from the test output folder is run on the new database before
        // the server starts on it.
        using (var connection = new MySqlConnection(fixture.ConnectionString))
        {
            connection.Open();
            using var command = new MySqlCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "UUID_TO_BIN.sql")), connection);
            command.ExecuteNonQuery();
        }

        await using var server = await ServerOnDatabase.StartAsync("Mysql", fixture.ConnectionString);
        var (big, _) = await CreateTwoInstancesAsync(server);

        // StateName is filtered twice, on Draft and then on not Done; the Amount filter with no
        // term comes last and is the one that separates the two instances.
        var found = await DatabaseOperations.GetInstancesAsync(server.Runtime, new DatabaseOperationsInstanceOptions
        {
            Columns = new[] { "Id", "Amount" },
            Filter = new List<Dictionary<string, object>>
            {
                new() { ["column"] = "StateName", ["value"] = "Draft" },
                new() { ["column"] = "StateName", ["term"] = "<>", ["value"] = "Done" },
                new() { ["column"] = "Amount", ["value"] = "big" }
            }
        });

        Assert.Equal(big, Assert.Single(found.items)["Id"]);
    }

    private static async Task<(Guid Big, Guid Small)> CreateTwoInstancesAsync(ServerOnDatabase server)
    {
        var big = Guid.NewGuid();
        var small = Guid.NewGuid();
        // big gets Count 7 and small Count 3, one on each side of the Count > 5 filter above.
        foreach (var (id, amount, count) in new[] { (big, "big", 7), (small, "small", 3) })
        {
            var create = new CreateInstanceParams(ServerOnDatabase.SchemeCode, id);
            // Amount and Count are added as persistent parameters before creation, so each
            // instance starts with them.
            create.AddPersistentParameter("Amount", amount);
            create.AddPersistentParameter("Count", count);
            await server.Runtime.CreateInstanceAsync(create);
        }

        return (big, small);
    }
}
