/*
 * Reads the sign-in and error pages, enables authentication through the config API, tries a wrong
 * then the right admin password, then loads the config model with the session cookie copied by
 * hand; each step relies on server state the previous one left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using RenvoVio.Workflow.PostgreSQL.Tests;
using Xunit;

namespace WorkflowServer.Tests;

/// <summary>
/// The server's own pages (008's backend folder) over plain HTTP, as a browser uses them: the sign-in
/// page signs in through the config API's login, and the start page's load call carries the cookie.
/// </summary>
public class ServerPagesTests : IClassFixture<PostgresFixture>
{
    private readonly PostgresFixture _fixture;

    public ServerPagesTests(PostgresFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task AdminSignsInThroughTheLoginPageAndTheStartPageLoads()
    {
        await using var server = new TestServer();
        // Pages are served from the backend folder under the test output folder.
        await server.StartAsync(new
        {
            Provider = "Postgres",
            _fixture.ConnectionString,
            _fixture.SchemaName,
            BackendFolder = Path.Combine(AppContext.BaseDirectory, "backend")
        });

        var client = server.Client;
        // Form fields are given as name, value pairs: Chunk(2) turns (operation, login, login,
        // admin) into operation=login and login=admin.
        Task<HttpResponseMessage> Post(params string[] form) => client.PostAsync("configapi",
            new FormUrlEncodedContent(form.Chunk(2).Select(p => new KeyValuePair<string, string>(p[0], p[1]))));

        var login = await client.GetStringAsync("login?returnUrl=%2F");
        Assert.Contains("<base href=\"/\"/>", login);
        Assert.Contains("name=\"password\"", login);
        // The error text is echoed HTML-encoded: %3Cb%3E arrives as <b> and must appear as
        // &lt;b&gt;.
        Assert.Contains("&lt;b&gt;", await client.GetStringAsync("error?error=%3Cb%3E&description=y"));

        await Post("operation", "updatesecuritysettings", "data", "{\"AuthEnabled\":true,\"AdminLogin\":\"admin\",\"AdminPassword\":\"secret\"}");
        // The settings post's answer is not checked; this refused load is what shows
        // authentication took effect.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("configapi?operation=load")).StatusCode);

        // A wrong password still answers with a JSON body, whose Success and Message carry the
        // refusal.
        var refused = JObject.Parse(await (await Post("operation", "login", "login", "admin", "password", "wrong", "remember", "false")).Content.ReadAsStringAsync());
        Assert.False((bool)refused["Success"]);
        Assert.Equal("Invalid login or password!", (string)refused["Message"]);

        var signedIn = await Post("operation", "login", "login", "admin", "password", "secret", "remember", "false");
        Assert.True((bool)JObject.Parse(await signedIn.Content.ReadAsStringAsync())["Success"]);

        // The cookie is marked Secure; browsers send it to localhost over HTTP, HttpClient does not.
        var load = new HttpRequestMessage(HttpMethod.Get, "configapi?operation=load");
        // Only each cookie's name=value part is kept: "x=1; path=/; secure" becomes "x=1".
        load.Headers.Add("Cookie", signedIn.Headers.GetValues("Set-Cookie").Select(c => c.Split(';')[0]));
        var model = JObject.Parse(await (await client.SendAsync(load)).Content.ReadAsStringAsync());
        Assert.NotNull(model["Item"]["LicenseInfo"]["Limits"]["Workflow"]);
    }
}
