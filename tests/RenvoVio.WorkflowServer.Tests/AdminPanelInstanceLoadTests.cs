/*
 * Loads one freshly created root instance through the admin panel's form-encoded configapi
 * endpoint and checks that the returned Item names the instance as its own root process.
 */
using System.Net.Http;
using Newtonsoft.Json.Linq;
using RenvoVio.Workflow.PostgreSQL.Tests;
using Xunit;

namespace RenvoVio.WorkflowServer.Tests;

/// <summary>
/// The admin panel's instance load (/configapi, operation workflow, suboperation load).
/// </summary>
public class AdminPanelInstanceLoadTests
{
    [Fact]
    public async Task LoadedRootInstanceIsItsOwnRoot()
    {
        using var fixture = new PostgresFixture();
        await using var server = await ServerOnDatabase.StartAsync("Postgres", fixture.ConnectionString, fixture.SchemaName);
        var processId = Guid.NewGuid();
        await server.LegacyApiAsync($"createinstance/{processId}?scheme={ServerOnDatabase.SchemeCode}");

        var response = await server.Client.PostAsync("configapi", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["operation"] = "workflow", ["suboperation"] = "load", ["instanceId"] = processId.ToString()
        }));
        // The instance comes back as the Item property of the JSON body, read with Newtonsoft's
        // JObject.
        var item = JObject.Parse(await response.Content.ReadAsStringAsync())["Item"];

        Assert.Equal(processId, (Guid)item["Id"]);
        // Cast to a nullable Guid so a missing or null RootProcessId fails the equality instead of
        // throwing in the cast.
        Assert.Equal(processId, (Guid?)item["RootProcessId"]);
    }
}
