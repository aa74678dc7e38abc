/*
 * Each test builds its own PostgresFixture and so gets a fresh schema. It stores one scheme
 * straight through the provider, starts an ApiHost over that schema, and then tries to add more
 * scheme codes through the data/schemes endpoints. A refusal must come back as a 400 with the
 * limit message, and reading the scheme list afterwards shows that the refused codes were not
 * written.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using RenvoVio.Workflow.PostgreSQL.Tests;
using Xunit;

namespace RenvoVio.Workflow.Api.Tests;

/// <summary>
/// The licence's number of schemes (one without a licence) kept by the Workflow API's scheme
/// create operations, as by the builder's save.
/// </summary>
public class SchemeLimitTests
{
    /// <summary>
    /// A minimal scheme with a single initial activity; it only has to parse and save.
    /// </summary>
    private const string Scheme = """
        <Process Name="Order">
          <Activities>
            <Activity Name="Draft" State="Draft" IsInitial="true" />
          </Activities>
        </Process>
        """;

    private static async Task<JsonElement> ReadAsync(ApiHost host, string path)
    {
        var response = await host.SendAsync(HttpMethod.Get, path);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Checks both the 400 status and the exact message text, which names the code that was
    /// refused.
    /// </summary>
    private static async Task AssertRefusedAsync(HttpResponseMessage response, string code)
    {
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        var error = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal($"The scheme '{code}' can't be saved. Maximum number of schemes for your license is 1.",
            error.GetProperty("message").GetString());
    }

    [Fact]
    public async Task SecondSchemeCodeIsRefusedAndNotStored()
    {
        using var fixture = new PostgresFixture();
        // Saved through the provider before the host starts, so the API already sees one stored
        // code and the limit of 1 is reached.
        await fixture.Provider.SaveSchemeAsync("Order", false, null, Scheme, null, null);
        await using var host = await ApiHost.StartAsync(fixture);
        var stored = await ReadAsync(host, "data/schemes/Order");

        // The scheme body is the one read back from the API, so only the code differs from the
        // stored scheme.
        var response = await host.SendAsync(HttpMethod.Post, "data/schemes/OrderCopy",
            new { scheme = stored.GetProperty("scheme"), canBeInlined = false, inlinedSchemes = new string[0], tags = new string[0] });

        await AssertRefusedAsync(response, "OrderCopy");
        var codes = await ReadAsync(host, "data/schemes");
        Assert.Equal("Order", Assert.Single(codes.GetProperty("items").EnumerateArray()).GetProperty("code").GetString());
        // The existing scheme is still readable after the refused post.
        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Get, "data/schemes/Order")).StatusCode);
    }

    [Fact]
    public async Task NewCodesOfOneCollectionCountTogetherAndNoneIsStored()
    {
        using var fixture = new PostgresFixture();
        await fixture.Provider.SaveSchemeAsync("Order", false, null, Scheme, null, null);
        await using var host = await ApiHost.StartAsync(fixture);
        var scheme = (await ReadAsync(host, "data/schemes/Order")).GetProperty("scheme");
        (await host.SendAsync(HttpMethod.Delete, "data/schemes/Order")).EnsureSuccessStatusCode();

        var response = await host.SendAsync(HttpMethod.Post, "data/schemes", new[]
        {
            new { code = "A", scheme, canBeInlined = false, inlinedSchemes = new string[0], tags = new string[0] },
            new { code = "B", scheme, canBeInlined = false, inlinedSchemes = new string[0], tags = new string[0] }
        });

        // Deleting Order left zero codes, so A alone would fit; the message names B, so both new
        // codes are counted together, and a total of 0 shows that A was not kept either.
        await AssertRefusedAsync(response, "B");
        Assert.Equal(0, (await ReadAsync(host, "data/schemes")).GetProperty("total").GetInt64());
    }
}
