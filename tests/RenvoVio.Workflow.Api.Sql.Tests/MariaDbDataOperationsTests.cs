/*
 * Runs the data operations on MariaDB through an in-memory test server built here rather than
 * ApiHost. The Workflow API is registered with its Mysql provider and one tenant on the fixture's
 * connection string, and every request goes under /workflow-api/ through the test client. The
 * single test creates an instance, updates it and finds it by its Guid id, creates a timer and
 * finds it by its boolean Ignore flag, then copies the scheme under a new code.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RenvoVio.Workflow.Api.Mysql;
using RenvoVio.Workflow.Api.Options;
using RenvoVio.Workflow.MySQL.Tests;
using Xunit;

namespace RenvoVio.Workflow.Api.Sql.Tests;

/// <summary>
/// The data operations on MariaDB through the API host with the Mysql provider factory: Guids go
/// in and out as BINARY(16), flags as booleans, table names in lower case.
/// </summary>
public class MariaDbDataOperationsTests : IClassFixture<MySqlFixture>, IAsyncLifetime
{
    /// <summary>
    /// One activity is enough, since no command or parameter is used.
    /// </summary>
    private const string Scheme = """
        <Process Name="Order">
          <Activities>
            <Activity Name="Draft" State="Draft" IsInitial="true" IsForSetState="true" />
          </Activities>
        </Process>
        """;

    private readonly MySqlFixture _fixture;
    private WebApplication _app;
    private HttpClient _client;

    public MariaDbDataOperationsTests(MySqlFixture fixture) => _fixture = fixture;

    /// <summary>
    /// The scheme is saved before the app is built. The one tenant has an empty id and gets a new
    /// runtime id per test, and clearing the logging providers keeps the host's log output out of
    /// the test run.
    /// </summary>
    public async Task InitializeAsync()
    {
        await _fixture.CreateProvider().SaveSchemeAsync("Order", false, null, Scheme, null, null);
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Logging.ClearProviders();
        builder.Services.AddWorkflowApi();
        builder.Services.AddWorkflowApiMysql();
        builder.Services.AddWorkflowApiTenants(new WorkflowTenantCreationOptions
        {
            TenantIds = [""],
            ConnectionString = _fixture.ConnectionString,
            WorkflowRuntimeCreationOptions = { RuntimeId = Guid.NewGuid() }
        });
        // Routes are mapped on the built app, and the app is started before the test client is
        // taken from it.
        _app = builder.Build();
        _app.MapWorkflowApi();
        await _app.StartAsync();
        _client = _app.GetTestClient();
    }

    public async Task DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private async Task<JsonElement> SendAsync(HttpMethod method, string path, object body = null)
    {
        // Every path is prefixed with /workflow-api/. A null body sends no content at all, rather
        // than a JSON null.
        var request = new HttpRequestMessage(method, "/workflow-api/" + path) { Content = body == null ? null : JsonContent.Create(body) };
        var response = await _client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{method} {path}: {(int)response.StatusCode} {text}");
        return JsonDocument.Parse(text).RootElement;
    }

    [Fact]
    public async Task ProcessTimerAndSchemeAreFoundByGuidAndFlagFiltersAndChanged()
    {
        var processId = Guid.NewGuid();
        await SendAsync(HttpMethod.Post, "rpc/create-instance", new { schemeCode = "Order", processId });
        var timers = $"data/processes/{processId}/timers";

        await SendAsync(HttpMethod.Put, $"data/processes/{processId}", new { calendarName = "Work" });
        // Casting the Guid to object fixes the element type of the anonymous filter array. The
        // search must still match the stored key by that Guid.
        var process = await SendAsync(HttpMethod.Post, "search/processes", new { filters = new[] { new { type = "Equal", field = "Id", value = (object)processId } } });
        // The timer is created already ignored, so the Ignore filter below finds it without an
        // update.
        await SendAsync(HttpMethod.Post, timers + "/Reminder", new { rootProcessId = processId, nextExecutionDateTime = "2030-01-02T03:04:05", ignore = true });
        var timer = await SendAsync(HttpMethod.Post, "search/processes/timers", new { filters = new[] { new { type = "Equal", field = "Ignore", value = (object)true } } });
        var scheme = await SendAsync(HttpMethod.Get, "data/schemes/Order");
        // Without a licence one scheme code is stored, so the new code takes the old one's place.
        await SendAsync(HttpMethod.Delete, "data/schemes/Order");
        // canBeInlined is true here, so the read-back check sees a true value come out of the flag
        // column.
        await SendAsync(HttpMethod.Post, "data/schemes/Order2", new { scheme = scheme.GetProperty("scheme"), canBeInlined = true, inlinedSchemes = Array.Empty<string>(), tags = new[] { "x" } });
        var copy = await SendAsync(HttpMethod.Get, "data/schemes/Order2");

        Assert.Equal("Work", Assert.Single(process.GetProperty("items").EnumerateArray()).GetProperty("calendarName").GetString());
        Assert.Equal(processId, Assert.Single(timer.GetProperty("items").EnumerateArray()).GetProperty("processId").GetGuid());
        Assert.True(copy.GetProperty("canBeInlined").GetBoolean());
        // The copied scheme comes back with a non-empty Guid id.
        Assert.NotEqual(Guid.Empty, copy.GetProperty("scheme").GetProperty("id").GetGuid());
    }
}
