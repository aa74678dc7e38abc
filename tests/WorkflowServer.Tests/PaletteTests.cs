using System;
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
/// The designer's palette on a started server: the activities of the plugins the server adds.
/// </summary>
public class PaletteTests : IClassFixture<PostgresFixture>, IDisposable
{
    private readonly PostgresFixture _fixture;
    private readonly string _previousFolder = Directory.GetCurrentDirectory();
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "wfs_" + Guid.NewGuid().ToString("N"));

    public PaletteTests(PostgresFixture fixture)
    {
        _fixture = fixture;
        Directory.CreateDirectory(_folder);
        Directory.SetCurrentDirectory(_folder);
    }

    [Fact]
    public async Task GetCustomActivitiesListsTheActivitiesOfTheBasicLoopFilesAndBpmnPlugins()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        File.WriteAllText(Path.Combine(_folder, "config.json"), JsonConvert.SerializeObject(new
        {
            Provider = "Postgres",
            ConnectionString = _fixture.ConnectionString,
            SchemaName = _fixture.SchemaName,
            Url = $"http://localhost:{port}/",
            DisableOpenIddictServer = true // its in-memory store outlives another test's server in this process
        }));

        var initializer = new WorkflowServerInitializer(true, false, false);
        var (success, host) = initializer.BuildWebHost(workflowServer => { }, null);
        Assert.True(success);

        await host.StartAsync();
        try
        {
            using var client = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/") };
            var response = await client.GetAsync("designerapi?operation=getcustomactivities");
            var body = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == HttpStatusCode.OK, body);

            var types = JArray.Parse(body).Select(a => (string)a["Type"]).ToList();
            // Basic, Loop, the Files plugin's file, list, directory, compress and FTP providers, BPMN.
            foreach (var type in new[] { "SetParameter", "ClearApprovers", "StartLoopFor", "FileWrite", "FilesListDelete", "DirectoryCreate", "DirectoryCompress",
                         "FileDownload", "DirectoryUpload", "BpmnStartEvent" })
                Assert.Contains(type, types);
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
