/*
 * Each test saves a scheme through its own PostgresFixture's provider and then starts a server on
 * that schema. In the first test, a global code action arrives in a zip through the configuration
 * import, and an instance created afterwards must have run it. In the second test, a server with
 * DisableTimeManager must store a timer when an instance is created but never fire it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RenvoVio.Workflow.PostgreSQL.Tests;
using Xunit;

namespace WorkflowServer.Tests;

/// <summary>
/// A server started as the program starts it, each test on a schema of its own: global code
/// actions brought in through the admin panel's configuration import, and the timers of a server
/// with DisableTimeManager.
/// </summary>
public class ImportedCodeActionsAndStoredTimersTests
{
    [Fact]
    public async Task ImportedGlobalCodeActionIsInForceWithoutARestart()
    {
        using var fixture = new PostgresFixture();
        // Start is both initial and final, so the Stamp action runs when the instance is created
        // and writes "imported" into the persisted Stamp parameter.
        await fixture.Provider.SaveSchemeAsync("Stamped", false, null,
            "<Process Name=\"Stamped\"><Parameters><Parameter Name=\"Stamp\" Type=\"String\" Purpose=\"Persistence\" /></Parameters><Activities>"
            + "<Activity Name=\"Start\" State=\"Start\" IsInitial=\"true\" IsFinal=\"true\"><Implementation><ActionRef Order=\"1\" NameRef=\"Stamp\">"
            + "<ActionParameter>imported</ActionParameter></ActionRef></Implementation></Activity></Activities><Transitions /></Process>", null, null);
        var archive = new MemoryStream();
        // The archive stays open after the zip is disposed; that disposal writes the zip's
        // directory, so it must finish before ToArray.
        using (var zip = new ZipArchive(archive, ZipArchiveMode.Create, true))
        using (var entry = new StreamWriter(zip.CreateEntry("metadata.json").Open()))
            entry.Write(JsonConvert.SerializeObject(new { CodeAction = new { Stamp = new { _id = "Stamp", Name = "Stamp", Type = "Action", IsAsync = false,
                IsGlobal = true, Usings = "", ActionCode = "processInstance.SetParameter(\"Stamp\", parameter, ParameterPurpose.Persistence);" } } }));

        await using var server = new TestServer();
        await server.StartAsync(new { Provider = "Postgres", fixture.ConnectionString, fixture.SchemaName, MetadataFolder = "metadata" });

        // The settings part asks the import to include metadata; the file part carries the zip.
        var form = new MultipartFormDataContent
        {
            { new StringContent("{\"IncludeMetadata\":true}"), "settings" },
            { new ByteArrayContent(archive.ToArray()), "file", "configuration.zip" }
        };
        var response = await server.Client.PostAsync("configapi?operation=importconfiguration", form);
        // A plain text match, so it relies on the JSON being written without spaces.
        Assert.Contains("\"Success\":true", await response.Content.ReadAsStringAsync());

        var runtime = server.Runtime;
        var processId = Guid.NewGuid();
        await runtime.CreateInstanceAsync("Stamped", processId);
        // The value read back can only come from the imported action, with no restart in between.
        Assert.Equal("imported", (await runtime.GetProcessInstanceAndFillProcessParametersAsync(processId)).GetParameter<string>("Stamp"));
    }

    [Fact]
    public async Task ServerThatLeavesTimersToAnotherStoresThemButDoesNotRunThem()
    {
        using var fixture = new PostgresFixture();
        // An interval timer of 1s triggers the only transition, from Waiting to Done.
        await fixture.Provider.SaveSchemeAsync("Timed", false, null,
            "<Process Name=\"Timed\"><Timers><Timer Name=\"Tick\" Type=\"Interval\" Value=\"1s\" /></Timers><Activities>"
            + "<Activity Name=\"Waiting\" State=\"Waiting\" IsInitial=\"true\" IsForSetState=\"true\" />"
            + "<Activity Name=\"Done\" State=\"Done\" IsFinal=\"true\" IsForSetState=\"true\" /></Activities><Transitions>"
            + "<Transition Name=\"OnTick\" From=\"Waiting\" To=\"Done\" Classifier=\"Direct\"><Triggers><Trigger Type=\"Timer\" NameRef=\"Tick\" /></Triggers>"
            + "<Conditions><Condition Type=\"Always\" /></Conditions></Transition></Transitions></Process>", null, null);

        await using var server = new TestServer();
        await server.StartAsync(new { Provider = "Postgres", fixture.ConnectionString, fixture.SchemaName, MetadataFolder = "metadata", DisableTimeManager = true });

        var runtime = server.Runtime;
        var processId = Guid.NewGuid();
        await runtime.CreateInstanceAsync("Timed", processId);
        // Exactly one timer row, named Tick, was stored at creation.
        Assert.Equal("Tick", Assert.Single(await fixture.Provider.GetTimersForProcessAsync(processId)).Name);
        // 2.5 s is more than twice the interval, so a running time manager would already have
        // moved the instance to Done.
        await Task.Delay(2500);
        Assert.Equal("Waiting", await runtime.GetCurrentActivityNameAsync(processId));
    }
}
