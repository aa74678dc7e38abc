/*
 * The class shares one PostgresFixture, and through IAsyncLifetime each test gets its own ApiHost:
 * InitializeAsync saves the Order scheme and starts the host, and DisposeAsync stops it. Most
 * tests create an instance under a new random id, so tests do not see each other's instances in
 * the shared schema. Each test then calls one rpc/ or designer endpoint and checks the JSON reply.
 * The Order scheme declares one Decimal persistence parameter and a single Submit command that
 * moves Draft to Done.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using RenvoVio.Workflow.PostgreSQL.Tests;
using Xunit;

namespace RenvoVio.Workflow.Api.Tests;

/// <summary>
/// The Workflow API endpoints over a real runtime on PostgreSQL, called through HTTP.
/// </summary>
public class WorkflowApiTests : IClassFixture<PostgresFixture>, IAsyncLifetime
{
    private const string Code = "Order";

    /// <summary>
    /// Amount is declared Decimal with Persistence purpose, so values set through the API are
    /// converted to that type and read back by later calls.
    /// </summary>
    private const string Scheme = """
        <Process Name="Order">
          <Parameters><Parameter Name="Amount" Type="Decimal" Purpose="Persistence" /></Parameters>
          <Commands><Command Name="Submit" /></Commands>
          <Activities>
            <Activity Name="Draft" State="Draft" IsInitial="true" IsForSetState="true" />
            <Activity Name="Done" State="Done" IsFinal="true" IsForSetState="true" />
          </Activities>
          <Transitions>
            <Transition Name="Submit" From="Draft" To="Done" Classifier="Direct">
              <Triggers><Trigger Type="Command" NameRef="Submit" /></Triggers>
              <Conditions><Condition Type="Always" /></Conditions>
            </Transition>
          </Transitions>
        </Process>
        """;

    private readonly PostgresFixture _fixture;
    private ApiHost _host;

    public WorkflowApiTests(PostgresFixture fixture) => _fixture = fixture;

    public async Task InitializeAsync()
    {
        await _fixture.CreateProvider().SaveSchemeAsync(Code, false, null, Scheme, null, null);
        // _host is disposed in DisposeAsync; a test that needs a differently configured runtime
        // starts a host of its own instead.
        _host = await ApiHost.StartAsync(_fixture);
    }

    public async Task DisposeAsync() => await _host.DisposeAsync();

    private async Task<Guid> CreateInstanceAsync()
    {
        // A random id keeps the instances of different tests apart in the shared schema.
        var processId = Guid.NewGuid();
        await _host.PostAsync("rpc/create-instance", new { schemeCode = Code, processId });
        return processId;
    }

    [Fact]
    public async Task CreatedInstanceExistsAndIsReadBackInItsInitialState()
    {
        var processId = await CreateInstanceAsync();

        var exists = await _host.PostAsync("rpc/is-process-exists", new { processId });
        var instance = await _host.PostAsync("rpc/get-process-instance", new { processId });

        Assert.True(exists.GetProperty("isExists").GetBoolean());
        var processInstance = instance.GetProperty("processInstance");
        Assert.Equal(processId, processInstance.GetProperty("processId").GetGuid());
        Assert.Equal("Draft", processInstance.GetProperty("currentActivityName").GetString());
    }

    [Fact]
    public async Task PersistentParameterGivenAtCreationAndSetLaterIsReadBackTyped()
    {
        var processId = Guid.NewGuid();
        // The initial parameter is sent as the JSON number 1500.5 with Persistence purpose and is
        // read back below as a decimal.
        await _host.PostAsync("rpc/create-instance", new
        {
            schemeCode = Code,
            processId,
            initialProcessParameters = new[] { new { name = "Amount", value = 1500.5, purpose = "Persistence" } }
        });
        var initial = await _host.PostAsync("rpc/get-process-parameter", new { processId, name = "Amount" });

        await _host.PostAsync("rpc/set-process-parameter", new { processId, name = "Amount", value = "20" });
        var changed = await _host.PostAsync("rpc/get-process-parameter", new { processId, name = "Amount" });

        Assert.Equal(1500.5m, initial.GetProperty("value").GetDecimal());
        // The string "20" is converted to the declared Decimal, so it comes back as a number.
        Assert.Equal(20m, changed.GetProperty("value").GetDecimal());
    }

    [Fact]
    public async Task AvailableCommandExecutedThroughTheApiMovesTheInstance()
    {
        var processId = await CreateInstanceAsync();

        // Submit has no restrictions in this scheme, so exactly one command is expected for the
        // identity alice.
        var available = await _host.PostAsync("rpc/get-available-commands", new { processId, identityIds = new[] { "alice" } });
        var command = Assert.Single(available.GetProperty("availableCommands").EnumerateArray());
        // The command object is posted back unchanged, as get-available-commands returned it.
        var executed = await _host.PostAsync("rpc/execute-command", new { command, identityId = "alice" });

        Assert.True(executed.GetProperty("wasExecuted").GetBoolean());
        Assert.Equal("Done", executed.GetProperty("processInstance").GetProperty("currentActivityName").GetString());
    }

    [Fact]
    public async Task BulkCreateReportsEachInstanceCompleted()
    {
        var ids = new[] { Guid.NewGuid(), Guid.NewGuid() };

        var result = await _host.PostAsync("rpc/bulk-create-instance",
            new { createInstanceParamsList = ids.Select(processId => new { schemeCode = Code, processId }) });

        // The reply is an object keyed by each process id's string form, and each entry's state is
        // expected to be Completed.
        Assert.All(ids, id => Assert.Equal("Completed", result.GetProperty(id.ToString()).GetProperty("state").GetString()));
    }

    [Fact]
    public async Task ProcessSchemeIsReturnedInTheDesignerForm()
    {
        var processId = await CreateInstanceAsync();

        // The designer form uses the scheme's PascalCase names, Name and Activities, unlike the
        // camelCase fields of the rpc replies; the count of 2 is Draft plus Done.
        var scheme = (await _host.PostAsync("rpc/get-process-scheme", new { processId })).GetProperty("processScheme");

        Assert.Equal(Code, scheme.GetProperty("Name").GetString());
        Assert.Equal(2, scheme.GetProperty("Activities").GetArrayLength());
    }

    [Fact]
    public async Task PreExecutionFromInitialActivityListsTheRoute()
    {
        var processId = await CreateInstanceAsync();

        var result = await _host.PostAsync("rpc/pre-execute-from-initial-activity", new { processId });

        // The route starts at the initial activity, so its first entry is Draft.
        Assert.Equal("Draft", result.GetProperty("activitiesSequence")[0].GetProperty("name").GetString());
    }

    [Fact]
    public async Task RunningStatusOfTheStartedRuntimeIsRunning()
    {
        // The status call takes no arguments; the host started the runtime, so Running is
        // expected.
        var result = await _host.PostAsync("rpc/runtime-get-running-status", new { });

        Assert.Equal("Running", result.GetProperty("runningStatus").GetString());
    }

    [Fact]
    public async Task LogMessageReachesTheRuntimeLoggerWithJsonParameters()
    {
        var logger = new RecordingLogger();
        // A separate host whose runtime gets the RecordingLogger before it starts; await using
        // stops this host at the end of the test and leaves the shared _host untouched.
        await using var host = await ApiHost.StartAsync(_fixture, configureRuntime: runtime => runtime.Logger = logger);

        await host.PostAsync("rpc/log-info", new { message = "From the API", parameters = new { order = new { id = 7 } } });

        // Matching on the template prefix skips other Info entries the runtime writes; the test
        // expects an {order} placeholder in the template and the nested object passed as its JSON
        // text.
        var (template, values) = Assert.Single(logger.Infos, entry => entry.Template.StartsWith("From the API"));
        Assert.Contains("{order}", template);
        Assert.Equal("{\"id\":7}", Assert.Single(values));
    }

    [Fact]
    public async Task DesignerLoadsTheSchemeByCode()
    {
        // The designer takes a GET with operation and schemecode in the query string instead of an
        // rpc POST body.
        var response = await _host.SendAsync(HttpMethod.Get, $"designer?operation=load&schemecode={Code}");

        response.EnsureSuccessStatusCode();
        var scheme = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal(Code, scheme.GetProperty("Name").GetString());
    }
}
