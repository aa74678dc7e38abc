using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.PostgreSQL.Tests;
using RenvoVio.WorkflowServer;
using RenvoVio.WorkflowServer.Initializing;
using Xunit;

namespace WorkflowServer.Tests;

/// <summary>
/// The designer API through /designerapi of a server started as the program starts it, on the test
/// PostgreSQL. Every test that stores a scheme stores it under the one code Doc.
/// </summary>
public class DesignerApiTests : IClassFixture<DesignerApiTests.StartedServer>
{
    private const string Code = "Doc";

    private readonly StartedServer _server;

    public DesignerApiTests(StartedServer server)
    {
        _server = server;
    }

    /// <summary>
    /// The server of the class: config.json in a temporary current folder, a schema of its own, a
    /// free loopback port.
    /// </summary>
    public sealed class StartedServer : IDisposable
    {
        private readonly string _previousFolder = Directory.GetCurrentDirectory();
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "wfs_" + Guid.NewGuid().ToString("N"));
        private readonly WorkflowServerInitializer _initializer = new(false, false);
        private readonly IWebHost _host;

        public StartedServer()
        {
            Directory.CreateDirectory(_folder);
            Directory.SetCurrentDirectory(_folder);
            using var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            File.WriteAllText("config.json", JsonConvert.SerializeObject(new
            {
                Provider = "Postgres", Database.ConnectionString, Database.SchemaName, Url = $"http://localhost:{port}/"
            }));

            var (success, host) = _initializer.BuildWebHost(server => { });
            Assert.True(success);
            _host = host;
            _host.StartAsync().GetAwaiter().GetResult();
            Client = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/") };
        }

        public PostgresFixture Database { get; } = new();

        public HttpClient Client { get; }

        public WorkflowServerRuntime Server => _initializer.WorkflowServer;

        public WorkflowRuntime Runtime => Server.WorkflowRuntime;

        public void Dispose()
        {
            Client.Dispose();
            _host.StopAsync().GetAwaiter().GetResult();
            Runtime.ShutdownAsync(-1).GetAwaiter().GetResult();
            _host.Dispose();
            Directory.SetCurrentDirectory(_previousFolder);
            Directory.Delete(_folder, true);
            Database.Dispose();
        }
    }

    private async Task<string> DesignerAsync(params (string Key, string Value)[] values)
    {
        var response = await _server.Client.PostAsync("designerapi",
            new FormUrlEncodedContent(values.Select(v => new KeyValuePair<string, string>(v.Key, v.Value))));
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, body);
        return body;
    }

    /// <summary>
    /// Saves Doc through the designer with the initial activity named as given, logging on.
    /// </summary>
    private async Task SaveDocAsync(string initial)
    {
        var scheme = _server.Runtime.Builder.Parse($"""
            <Process Name="{Code}" LogEnabled="true">
              <Commands><Command Name="Go" /></Commands>
              <Activities>
                <Activity Name="{initial}" State="{initial}" IsInitial="true" />
                <Activity Name="Done" State="Done" IsFinal="true" />
              </Activities>
              <Transitions>
                <Transition Name="Go" From="{initial}" To="Done" Classifier="Direct">
                  <Triggers><Trigger Type="Command" NameRef="Go" /></Triggers>
                  <Conditions><Condition Type="Always" /></Conditions>
                </Transition>
              </Transitions>
            </Process>
            """);
        var saved = await DesignerAsync(("operation", "save"), ("schemecode", Code), ("data", JsonConvert.SerializeObject(scheme)));
        Assert.True(JObject.Parse(saved).Value<bool>("IsSuccess"), saved);
    }

    private async Task<Guid> CreateProcessAsync(bool go = false)
    {
        var processId = Guid.NewGuid();
        await _server.Runtime.CreateInstanceAsync(Code, processId);
        if (go)
            await _server.Runtime.ExecuteCommandAsync((await _server.Runtime.GetAvailableCommandsAsync(processId, "user")).Single(), "user");
        return processId;
    }

    [Fact]
    public async Task CodeNotYetSavedDoesNotExistAndLoadsAsANewEmptyScheme()
    {
        Assert.Equal("false", await DesignerAsync(("operation", "exists"), ("schemecode", "New")));

        var scheme = JObject.Parse(await DesignerAsync(("operation", "load"), ("schemecode", "New")));
        Assert.Equal("New", (string)scheme["Name"]);
        Assert.Empty(scheme["Activities"]!);
    }

    [Fact]
    public async Task SchemeSavedAgainIsTheOneNewProcessesRun()
    {
        await SaveDocAsync("Draft");
        var first = await CreateProcessAsync();
        await SaveDocAsync("Written");
        var second = await CreateProcessAsync();

        Assert.Equal("Draft", (await _server.Runtime.GetProcessInstanceAndFillProcessParametersAsync(first)).CurrentActivityName);
        Assert.Equal("Written", (await _server.Runtime.GetProcessInstanceAndFillProcessParametersAsync(second)).CurrentActivityName);
    }

    [Fact]
    public async Task ProcessLoadsWithItsSchemeAndDisplayedState()
    {
        await SaveDocAsync("Draft");
        var processId = await CreateProcessAsync(go: true);

        var loaded = JObject.Parse(await DesignerAsync(("operation", "load"), ("processid", processId.ToString())));

        Assert.Equal(new[] { "Draft", "Done" }, loaded["Activities"]!.Select(a => (string)a["Name"]));
        var state = loaded["ProcessDisplayedState"]!;
        Assert.Equal(processId, (Guid)state["ProcessId"]!);
        Assert.Equal(1, (int)state["ProcessHistoryCount"]!);
        Assert.Equal("Done", (string)state["ProcessHistory"]![0]!["ToActivityName"]);
    }
}
