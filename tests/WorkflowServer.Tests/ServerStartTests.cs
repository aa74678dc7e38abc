using System;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;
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
public class ServerStartTests : IClassFixture<PostgresFixture>
{
    private readonly PostgresFixture _fixture;

    public ServerStartTests(PostgresFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task StartedServerAnswersHealthChecksAndConfigApi()
    {
        await using var server = new TestServer();
        await server.StartAsync(new { Provider = "Postgres", _fixture.ConnectionString, _fixture.SchemaName }, new WorkflowServerInitializer(true, false, false));

        Assert.Equal(HttpStatusCode.OK, (await server.Client.GetAsync("liveness")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await server.Client.GetAsync("readiness")).StatusCode);

        var load = await server.Client.GetAsync("configapi?operation=load");
        Assert.Equal(HttpStatusCode.OK, load.StatusCode);
        Assert.IsType<JObject>(JToken.Parse(await load.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task UnreachableDatabaseFailsTheStartAfterTheRetries()
    {
        await using var server = new TestServer();
        // Nothing listens on port 1 of the loopback.
        server.WriteConfig(new
        {
            Provider = "Postgres",
            ConnectionString = "Host=127.0.0.1;Port=1;Database=workflow_test;Username=workflow_test;Password=workflow_test;Timeout=2",
            _fixture.SchemaName,
            DatabaseStartupRetry = new { Enabled = true, Retries = 2, RetryDelay = 200 }
        });

        var watch = Stopwatch.StartNew();
        var (success, host) = new WorkflowServerInitializer(false, false).BuildWebHost(workflowServer => { });

        Assert.False(success);
        Assert.Null(host);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), $"took {watch.Elapsed}");
    }
}
