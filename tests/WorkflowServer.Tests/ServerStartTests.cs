using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenvoVio.Workflow.PostgreSQL.Tests;
using RenvoVio.WorkflowServer.Initializing;
using Xunit;

// The server tests share process-wide state (current folder, config file path, static settings).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorkflowServer.Tests;

/// <summary>
/// The server's start as the program does it: WorkflowServerInitializer reads config.json from the
/// current folder (a temporary one here), builds the runtime on the test PostgreSQL and the web host
/// on a free loopback port.
/// </summary>
public class ServerStartTests : IClassFixture<PostgresFixture>, IDisposable
{
    private readonly PostgresFixture _fixture;
    private readonly string _previousFolder = Directory.GetCurrentDirectory();
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "wfs_" + Guid.NewGuid().ToString("N"));

    public ServerStartTests(PostgresFixture fixture)
    {
        _fixture = fixture;
        Directory.CreateDirectory(_folder);
        Directory.SetCurrentDirectory(_folder);
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private void WriteConfig(string connectionString, int port, object retry = null)
    {
        File.WriteAllText(Path.Combine(_folder, "config.json"), JsonConvert.SerializeObject(new
        {
            Provider = "Postgres",
            ConnectionString = connectionString,
            SchemaName = _fixture.SchemaName,
            Url = $"http://localhost:{port}/",
            DatabaseStartupRetry = retry
        }));
    }

    [Fact]
    public async Task StartedServerAnswersHealthChecksAndConfigApi()
    {
        var port = FreePort();
        WriteConfig(_fixture.ConnectionString, port);

        var initializer = new WorkflowServerInitializer(true, false, false);
        var (success, host) = initializer.BuildWebHost(workflowServer => { }, null);
        Assert.True(success);

        await host.StartAsync();
        try
        {
            using var client = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/") };
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("liveness")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("readiness")).StatusCode);

            var load = await client.GetAsync("configapi?operation=load");
            Assert.Equal(HttpStatusCode.OK, load.StatusCode);
            Assert.IsType<JObject>(JToken.Parse(await load.Content.ReadAsStringAsync()));
        }
        finally
        {
            await host.StopAsync();
            await initializer.WorkflowServer.WorkflowRuntime.ShutdownAsync(-1);
            host.Dispose();
        }
    }

    [Fact]
    public void UnreachableDatabaseFailsTheStartAfterTheRetries()
    {
        // Nothing listens on port 1 of the loopback.
        WriteConfig("Host=127.0.0.1;Port=1;Database=workflow_test;Username=workflow_test;Password=workflow_test;Timeout=2", FreePort(),
            new { Enabled = true, Retries = 2, RetryDelay = 200 });

        var watch = Stopwatch.StartNew();
        var (success, host) = new WorkflowServerInitializer(false, false).BuildWebHost(workflowServer => { });

        Assert.False(success);
        Assert.Null(host);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), $"took {watch.Elapsed}");
    }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(_previousFolder);
        Directory.Delete(_folder, true);
    }
}
