/*
 * Checks over HTTP, on PostgreSQL, that an In filter whose Value is one string rather than an
 * array matches only that exact parameter name. Three parameters, a, b and ab, are created on a
 * new Note process. The filter for ab is sent with a DELETE, and the names left afterwards are
 * listed.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using RenvoVio.Workflow.Api.Tests;
using RenvoVio.Workflow.PostgreSQL.Tests;
using Xunit;

namespace RenvoVio.Workflow.Api.Sql.Tests;

/// <summary>
/// An In filter given one value rather than a list, on the SQL data layer over PostgreSQL.
/// </summary>
public class InFilterTests : IClassFixture<PostgresFixture>, IAsyncLifetime
{
    /// <summary>
    /// One activity is enough, because the test only needs a process to attach parameters to.
    /// </summary>
    private const string Scheme = """
        <Process Name="Note">
          <Activities><Activity Name="Draft" State="Draft" IsInitial="true" IsForSetState="true" /></Activities>
        </Process>
        """;

    private readonly PostgresFixture _fixture;
    private ApiHost _host;

    public InFilterTests(PostgresFixture fixture) => _fixture = fixture;

    public async Task InitializeAsync()
    {
        await _fixture.CreateProvider().SaveSchemeAsync("Note", false, null, Scheme, null, null);
        _host = await ApiHost.StartAsync(_fixture);
    }

    public async Task DisposeAsync() => await _host.DisposeAsync();

    private async Task<JsonElement> SendAsync(HttpMethod method, string path, object body = null)
    {
        var response = await _host.SendAsync(method, path, body);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{method} {path}: {(int)response.StatusCode} {text}");
        return JsonDocument.Parse(text).RootElement;
    }

    [Fact]
    public async Task DeletingParametersInASingleNameDeletesThatParameterOnly()
    {
        var processId = Guid.NewGuid();
        await _host.PostAsync("rpc/create-instance", new { schemeCode = "Note", processId });
        var path = $"data/processes/{processId}/parameters";
        foreach (var name in new[] { "a", "b", "ab" })
            await SendAsync(HttpMethod.Post, $"{path}/{name}", new { value = name });

        // The filter JSON travels in the query string, so it is percent-encoded. With a, b and ab
        // all present, only ab may match, leaving a and b in place.
        var filter = Uri.EscapeDataString("{\"Type\":\"In\",\"Field\":\"ParameterName\",\"Value\":\"ab\"}");
        var deleted = await SendAsync(HttpMethod.Delete, $"{path}?filters={filter}");
        var left = await SendAsync(HttpMethod.Get, path);

        Assert.Equal(1, deleted.GetProperty("deletedCount").GetInt64());
        // The list is narrowed to the three names created here and sorted, so other parameters of
        // the process and the listing order do not affect the check.
        Assert.Equal(new[] { "a", "b" }, left.GetProperty("items").EnumerateArray()
            .Select(p => p.GetProperty("name").GetString()).Where(n => n is "a" or "b" or "ab").OrderBy(n => n));
    }
}
