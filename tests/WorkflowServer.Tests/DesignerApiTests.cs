/*
 * Tests the designer API endpoint, designerapi, against one StartedServer that is shared by every
 * test in the class through IClassFixture. StartedServer starts a TestServer on its own PostgreSQL
 * schema and registers the "Office" calendar and RoleSuggestions when the server starts. Tests
 * post form fields through DesignerAsync. SaveDocAsync parses scheme XML with the runtime's
 * builder and saves it as JSON, and CreateProcessAsync starts processes directly on the runtime.
 * Because the server, the schema and the code Doc are shared, every save of Doc replaces the
 * scheme that later processes run. EventuallyAsync polls for results the server produces in the
 * background.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Runtime.Calendars;
using RenvoVio.Workflow.PostgreSQL.Tests;
using RenvoVio.WorkflowServer;
using Xunit;

namespace WorkflowServer.Tests;

/// <summary>
/// The designer API through /designerapi of a server started as the program starts it, on the test
/// PostgreSQL. Every test that stores a scheme stores it under the one code Doc.
/// </summary>
public class DesignerApiTests : IClassFixture<DesignerApiTests.StartedServer>
{
    /// <summary>
    /// The code under which SaveDocAsync stores its scheme and processes are created. It also
    /// serves as the scheme code for the autocomplete and code-action requests.
    /// </summary>
    private const string Code = "Doc";

    private readonly StartedServer _server;

    public DesignerApiTests(StartedServer server)
    {
        _server = server;
    }

    /// <summary>
    /// The server of the class, on a schema of its own; the start hook registers a calendar and an
    /// autocomplete provider.
    /// </summary>
    public sealed class StartedServer : IAsyncLifetime
    {
        private readonly TestServer _server = new();

        /// <summary>
        /// The schema is created as soon as this fixture is constructed, before InitializeAsync
        /// starts the server on it.
        /// </summary>
        public PostgresFixture Database { get; } = new();

        public HttpClient Client => _server.Client;

        public WorkflowServerRuntime Server => _server.Initializer.WorkflowServer;

        public WorkflowRuntime Runtime => Server.WorkflowRuntime;

        /// <summary>
        /// The hook gets the server runtime, and the calendar and autocomplete provider are
        /// attached to its workflow runtime.
        /// </summary>
        public Task InitializeAsync() => _server.StartAsync(new { Provider = "Postgres", Database.ConnectionString, Database.SchemaName },
            workflowServer: server => server.WorkflowRuntime
                .WithCalendar(Calendar.Create("Office"))
                .WithDesignerAutocompleteProvider(new RoleSuggestions()));

        /// <summary>
        /// The server is stopped before the database fixture is disposed.
        /// </summary>
        public async Task DisposeAsync()
        {
            await _server.DisposeAsync();
            Database.Dispose();
        }
    }

    private sealed class RoleSuggestions : IDesignerAutocompleteProvider
    {
        /// <summary>
        /// For example, value "Sales" with scheme code "Doc" gives the single suggestion
        /// "SalesManager@Doc".
        /// </summary>
        public List<string> GetAutocompleteSuggestions(SuggestionCategory category, string value, string schemeCode) =>
            new() { $"{value}Manager@{schemeCode}" };
    }

    private async Task<string> DesignerAsync(params (string Key, string Value)[] values)
    {
        // Any unsuccessful status fails the test, with the body as the message.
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
        // The initial name becomes both the activity name and the state. Command Go leads from it
        // to the final activity Done, and LogEnabled turns process logging on.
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
        // The parsed scheme object is serialized to JSON and sent in the data field.
        var saved = await DesignerAsync(("operation", "save"), ("schemecode", Code), ("data", JsonConvert.SerializeObject(scheme)));
        Assert.True(JObject.Parse(saved).Value<bool>("IsSuccess"), saved);
    }

    private async Task<Guid> CreateProcessAsync(bool go = false)
    {
        var processId = Guid.NewGuid();
        await _server.Runtime.CreateInstanceAsync(Code, processId);
        // Single throws unless the "user" identity has exactly one available command, which is Go
        // here.
        if (go)
            await _server.Runtime.ExecuteCommandAsync((await _server.Runtime.GetAvailableCommandsAsync(processId, "user")).Single(), "user");
        return processId;
    }

    /// <summary>
    /// Polls the designer API until the answer passes, for what the server does in the background.
    /// </summary>
    private async Task<JToken> EventuallyAsync(Func<JToken, bool> passes, params (string, string)[] values)
    {
        // The first request is sent at once. Up to 120 retries follow, 500 ms apart, which is
        // about a minute, and then the last answer is asserted with its text as the message.
        var answer = JToken.Parse(await DesignerAsync(values));
        for (var i = 0; i < 120 && !passes(answer); i++)
        {
            await Task.Delay(500);
            answer = JToken.Parse(await DesignerAsync(values));
        }

        Assert.True(passes(answer), answer.ToString());
        return answer;
    }

    [Fact]
    public async Task CodeNotYetSavedDoesNotExistAndLoadsAsANewEmptyScheme()
    {
        // The body is the literal false, not a JSON object.
        Assert.Equal("false", await DesignerAsync(("operation", "exists"), ("schemecode", "New")));

        // Loading an unsaved code returns a new scheme named after that code, with no activities.
        var scheme = JObject.Parse(await DesignerAsync(("operation", "load"), ("schemecode", "New")));
        Assert.Equal("New", (string)scheme["Name"]);
        Assert.Empty(scheme["Activities"]!);
    }

    [Fact]
    public async Task SchemeSavedAgainIsTheOneNewProcessesRun()
    {
        // The first process is created under the Draft scheme, and the second after Doc was saved
        // again with Written.
        await SaveDocAsync("Draft");
        var first = await CreateProcessAsync();
        await SaveDocAsync("Written");
        var second = await CreateProcessAsync();

        // The earlier process keeps its own scheme's initial activity, while the new process
        // starts at the saved scheme's initial activity.
        Assert.Equal("Draft", (await _server.Runtime.GetProcessInstanceAndFillProcessParametersAsync(first)).CurrentActivityName);
        Assert.Equal("Written", (await _server.Runtime.GetProcessInstanceAndFillProcessParametersAsync(second)).CurrentActivityName);
    }

    [Fact]
    public async Task ProcessLoadsWithItsSchemeAndDisplayedState()
    {
        await SaveDocAsync("Draft");
        // The process has executed Go, so it is at Done with one transition recorded.
        var processId = await CreateProcessAsync(go: true);

        var loaded = JObject.Parse(await DesignerAsync(("operation", "load"), ("processid", processId.ToString())));

        // The activities come back in the order of the scheme XML.
        Assert.Equal(new[] { "Draft", "Done" }, loaded["Activities"]!.Select(a => (string)a["Name"]));
        var state = loaded["ProcessDisplayedState"]!;
        Assert.Equal(processId, (Guid)state["ProcessId"]!);
        Assert.Equal(1, (int)state["ProcessHistoryCount"]!);
        Assert.Equal("Done", (string)state["ProcessHistory"]![0]!["ToActivityName"]);
    }

    [Fact]
    public async Task ProcessLogsAreReadFromTheServerLogTable()
    {
        await SaveDocAsync("Draft");
        var processId = await CreateProcessAsync(go: true);

        // The logs are written in the background, so the test polls until any entry appears.
        await EventuallyAsync(logs => logs.Any(), ("operation", "getprocesslogs"), ("processid", processId.ToString()));
    }

    [Fact]
    public async Task AutocompleteSuggestionsComeFromTheRegisteredProviders()
    {
        var suggestions = await DesignerAsync(("operation", "getautocompletesuggestions"), ("category", "CodeActionParameter"),
            ("value", "Sales"), ("schemecode", Code));

        // The answer is exactly what RoleSuggestions returns for these inputs.
        Assert.Equal(new[] { "SalesManager@Doc" }, JArray.Parse(suggestions).Values<string>());
    }

    [Fact]
    public async Task CodeActionParameterFormatComesFromThePlugins()
    {
        var format = JArray.Parse(await DesignerAsync(("operation", "getcodeactionparameter"), ("type", "Action"), ("name", "SetState"),
            ("schemecode", Code)));

        // Only checks that the plugins supply some parameter format for the SetState action.
        Assert.NotEmpty(format);
    }

    [Fact]
    public async Task CodeAutocompleteAnswersAsTheAutocompleteHub()
    {
        // The id is sent with the request and must be echoed back.
        var request = JsonConvert.SerializeObject(new { pattern = "System.Strin", usings = new string[0], id = 7 });

        // Polls until the data list is not empty. The result must include System.String for the
        // pattern "System.Strin".
        var answer = await EventuallyAsync(a => a["data"]!.Any(), ("operation", "getcodeautocomplete"), ("data", request));

        Assert.Equal(7, (int)answer["id"]!);
        Assert.Contains(answer["data"]!, item => (string)item["fullName"] == "System.String");
    }

    [Fact]
    public async Task CalendarsAreListedByName()
    {
        // The only registered calendar is the one added by the start hook.
        Assert.Equal("[\"Office\"]", await DesignerAsync(("operation", "getcalendars")));
    }

    [Fact]
    public async Task DeletedGlobalCodeActionIsGoneAndRecompiled()
    {
        // "not C#" cannot compile, so the compile below records an error under the name Broken.
        await _server.Database.Provider.SaveGlobalParameterAsync("CodeAction", "Broken",
            new { Name = "Broken", Type = "Action", IsGlobal = true, ActionCode = "not C#" });
        await _server.Runtime.CompileGlobalCodeActionsAsync(true);
        Assert.Contains("Broken", _server.Server.CodeActionErrors.Keys);

        // The delete goes through the designer API, and afterwards both the stored parameter and
        // its compile error must be gone.
        await DesignerAsync(("operation", "deleteglobalcodeaction"), ("name", "Broken"), ("type", "Action"));

        Assert.Empty(await _server.Database.Provider.LoadGlobalParametersAsync<object>("CodeAction"));
        Assert.DoesNotContain("Broken", _server.Server.CodeActionErrors.Keys);
    }
}
