using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenvoVio.Workflow.PostgreSQL.Tests;
using RenvoVio.WorkflowServer.Initializing;
using Xunit;

namespace WorkflowServer.Tests;

/// <summary>
/// The server's own pages (008's backend folder) over plain HTTP, as a browser uses them: the sign-in
/// page signs in through the config API's login, and the start page's load call carries the cookie.
/// </summary>
public class ServerPagesTests : IClassFixture<PostgresFixture>, IDisposable
{
    private readonly PostgresFixture _fixture;
    private readonly string _previousFolder = Directory.GetCurrentDirectory();
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "wfs_" + Guid.NewGuid().ToString("N"));

    public ServerPagesTests(PostgresFixture fixture)
    {
        _fixture = fixture;
        Directory.CreateDirectory(_folder);
        Directory.SetCurrentDirectory(_folder);
    }

    [Fact]
    public async Task AdminSignsInThroughTheLoginPageAndTheStartPageLoads()
    {
        int port;
        using (var listener = new TcpListener(IPAddress.Loopback, 0))
        {
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        File.WriteAllText("config.json", JsonConvert.SerializeObject(new
        {
            Provider = "Postgres",
            _fixture.ConnectionString,
            _fixture.SchemaName,
            Url = $"http://localhost:{port}/",
            BackendFolder = Path.Combine(AppContext.BaseDirectory, "backend")
        }));

        var initializer = new WorkflowServerInitializer(false, false);
        var (success, host) = initializer.BuildWebHost(workflowServer => { });
        Assert.True(success);
        await host.StartAsync();
        try
        {
            using var client = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/") };
            Task<HttpResponseMessage> Post(params string[] form) => client.PostAsync("configapi",
                new FormUrlEncodedContent(form.Chunk(2).Select(p => new KeyValuePair<string, string>(p[0], p[1]))));

            var login = await client.GetStringAsync("login?returnUrl=%2F");
            Assert.Contains("<base href=\"/\"/>", login);
            Assert.Contains("name=\"password\"", login);
            Assert.Contains("&lt;b&gt;", await client.GetStringAsync("error?error=%3Cb%3E&description=y"));

            await Post("operation", "updatesecuritysettings", "data", "{\"AuthEnabled\":true,\"AdminLogin\":\"admin\",\"AdminPassword\":\"secret\"}");
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("configapi?operation=load")).StatusCode);

            var refused = JObject.Parse(await (await Post("operation", "login", "login", "admin", "password", "wrong", "remember", "false")).Content.ReadAsStringAsync());
            Assert.False((bool)refused["Success"]);
            Assert.Equal("Invalid login or password!", (string)refused["Message"]);

            var signedIn = await Post("operation", "login", "login", "admin", "password", "secret", "remember", "false");
            Assert.True((bool)JObject.Parse(await signedIn.Content.ReadAsStringAsync())["Success"]);

            // The cookie is marked Secure; browsers send it to localhost over HTTP, HttpClient does not.
            var load = new HttpRequestMessage(HttpMethod.Get, "configapi?operation=load");
            load.Headers.Add("Cookie", signedIn.Headers.GetValues("Set-Cookie").Select(c => c.Split(';')[0]));
            var model = JObject.Parse(await (await client.SendAsync(load)).Content.ReadAsStringAsync());
            Assert.NotNull(model["Item"]["LicenseInfo"]["Limits"]["Workflow"]);
        }
        finally
        {
            await host.StopAsync();
            await initializer.WorkflowServer.WorkflowRuntime.ShutdownAsync(-1);
            host.Dispose();
        }
    }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(_previousFolder);
        Directory.Delete(_folder, true);
    }
}
