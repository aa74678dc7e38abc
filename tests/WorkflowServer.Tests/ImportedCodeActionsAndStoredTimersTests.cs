using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json;
using RenvoVio.Workflow.PostgreSQL.Tests;
using RenvoVio.WorkflowServer.Initializing;
using Xunit;

namespace WorkflowServer.Tests;

/// <summary>
/// A server started as the program starts it, each test on a schema of its own: global code
/// actions brought in through the admin panel's configuration import, and the timers of a server
/// with DisableTimeManager.
/// </summary>
public class ImportedCodeActionsAndStoredTimersTests : IDisposable
{
    private readonly string _previousFolder = Directory.GetCurrentDirectory();
    private readonly string _folder = Directory.CreateTempSubdirectory("wfs_").FullName;

    public ImportedCodeActionsAndStoredTimersTests() => Directory.SetCurrentDirectory(_folder);

    public void Dispose()
    {
        Directory.SetCurrentDirectory(_previousFolder);
        Directory.Delete(_folder, true);
    }

    /// <summary>Starts the server on the fixture's schema, runs the test and stops it.</summary>
    private async Task RunServerAsync(PostgresFixture fixture, bool disableTimeManager, Func<WorkflowServerInitializer, HttpClient, Task> test)
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        File.WriteAllText("config.json", JsonConvert.SerializeObject(new
        {
            Provider = "Postgres", fixture.ConnectionString, fixture.SchemaName, Url = $"http://localhost:{port}/", MetadataFolder = "metadata",
            DisableTimeManager = disableTimeManager, DisableOpenIddictServer = true
        }));
        var initializer = new WorkflowServerInitializer(false, false);
        var (success, host) = initializer.BuildWebHost(_ => { });
        Assert.True(success);
        await host.StartAsync();
        try
        {
            using var client = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/") };
            await test(initializer, client);
        }
        finally
        {
            await host.StopAsync();
            await initializer.WorkflowServer.WorkflowRuntime.ShutdownAsync(-1);
            host.Dispose();
        }
    }

    [Fact]
    public async Task ImportedGlobalCodeActionIsInForceWithoutARestart()
    {
        using var fixture = new PostgresFixture();
        await fixture.Provider.SaveSchemeAsync("Stamped", false, null,
            "<Process Name=\"Stamped\"><Parameters><Parameter Name=\"Stamp\" Type=\"String\" Purpose=\"Persistence\" /></Parameters><Activities>"
            + "<Activity Name=\"Start\" State=\"Start\" IsInitial=\"true\" IsFinal=\"true\"><Implementation><ActionRef Order=\"1\" NameRef=\"Stamp\">"
            + "<ActionParameter>imported</ActionParameter></ActionRef></Implementation></Activity></Activities><Transitions /></Process>", null, null);
        var archive = new MemoryStream();
        using (var zip = new ZipArchive(archive, ZipArchiveMode.Create, true))
        using (var entry = new StreamWriter(zip.CreateEntry("metadata.json").Open()))
            entry.Write(JsonConvert.SerializeObject(new { CodeAction = new { Stamp = new { _id = "Stamp", Name = "Stamp", Type = "Action", IsAsync = false,
                IsGlobal = true, Usings = "", ActionCode = "processInstance.SetParameter(\"Stamp\", parameter, ParameterPurpose.Persistence);" } } }));

        await RunServerAsync(fixture, false, async (initializer, client) =>
        {
            var form = new MultipartFormDataContent
            {
                { new StringContent("{\"IncludeMetadata\":true}"), "settings" },
                { new ByteArrayContent(archive.ToArray()), "file", "configuration.zip" }
            };
            var response = await client.PostAsync("configapi?operation=importconfiguration", form);
            Assert.Contains("\"Success\":true", await response.Content.ReadAsStringAsync());

            var runtime = initializer.WorkflowServer.WorkflowRuntime;
            var processId = Guid.NewGuid();
            await runtime.CreateInstanceAsync("Stamped", processId);
            Assert.Equal("imported", (await runtime.GetProcessInstanceAndFillProcessParametersAsync(processId)).GetParameter<string>("Stamp"));
        });
    }

    [Fact]
    public async Task ServerThatLeavesTimersToAnotherStoresThemButDoesNotRunThem()
    {
        using var fixture = new PostgresFixture();
        await fixture.Provider.SaveSchemeAsync("Timed", false, null,
            "<Process Name=\"Timed\"><Timers><Timer Name=\"Tick\" Type=\"Interval\" Value=\"1s\" /></Timers><Activities>"
            + "<Activity Name=\"Waiting\" State=\"Waiting\" IsInitial=\"true\" IsForSetState=\"true\" />"
            + "<Activity Name=\"Done\" State=\"Done\" IsFinal=\"true\" IsForSetState=\"true\" /></Activities><Transitions>"
            + "<Transition Name=\"OnTick\" From=\"Waiting\" To=\"Done\" Classifier=\"Direct\"><Triggers><Trigger Type=\"Timer\" NameRef=\"Tick\" /></Triggers>"
            + "<Conditions><Condition Type=\"Always\" /></Conditions></Transition></Transitions></Process>", null, null);

        await RunServerAsync(fixture, true, async (initializer, _) =>
        {
            var runtime = initializer.WorkflowServer.WorkflowRuntime;
            var processId = Guid.NewGuid();
            await runtime.CreateInstanceAsync("Timed", processId);
            Assert.Equal("Tick", Assert.Single(await fixture.Provider.GetTimersForProcessAsync(processId)).Name);
            await Task.Delay(2500);
            Assert.Equal("Waiting", await runtime.GetCurrentActivityNameAsync(processId));
        });
    }
}
