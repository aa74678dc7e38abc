/*
 * Drives the Workflow API's /data and /search endpoints end to end over the PostgreSQL fixture.
 * Before each test the Order scheme is saved and an ApiHost is started. Each test creates process
 * instances through rpc/create-instance, then reads, changes, finds and deletes related rows over
 * HTTP. Inbox entries and approvals are inserted with plain SQL through ExecuteAsync. SendAsync
 * parses every successful answer to JSON, and the tests check counts such as updatedCount,
 * deletedCount and total.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Npgsql;
using RenvoVio.Workflow.Api.Tests;
using RenvoVio.Workflow.PostgreSQL.Tests;
using Xunit;

namespace RenvoVio.Workflow.Api.Sql.Tests;

/// <summary>
/// The Workflow API's data operations (/data, /search) on the SQL data layer over the engine's
/// PostgreSQL tables, through the API host with the Postgres provider factory.
/// </summary>
public class DataOperationsTests : IClassFixture<PostgresFixture>, IAsyncLifetime
{
    private const string Code = "Order";

    /// <summary>
    /// Order has a persisted Decimal parameter, Amount, and one Submit command taking Draft to
    /// Done. The parameter test reads Amount, and the transition test executes Submit.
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

    public DataOperationsTests(PostgresFixture fixture) => _fixture = fixture;

    /// <summary>
    /// The scheme is saved through the engine's provider before the host starts, so it exists when
    /// the tests create instances of Order.
    /// </summary>
    public async Task InitializeAsync()
    {
        await _fixture.CreateProvider().SaveSchemeAsync(Code, false, null, Scheme, null, null);
        _host = await ApiHost.StartAsync(_fixture);
    }

    public async Task DisposeAsync() => await _host.DisposeAsync();

    /// <summary>
    /// Creates an Order instance under a new id and returns that id. initialProcessParameters is
    /// sent as given, null when a test passes none.
    /// </summary>
    private async Task<Guid> CreateInstanceAsync(object initialProcessParameters = null)
    {
        var processId = Guid.NewGuid();
        await _host.PostAsync("rpc/create-instance", new { schemeCode = Code, processId, initialProcessParameters });
        return processId;
    }

    /// <summary>
    /// When the status is not a success, the assertion message carries the method, path, status
    /// code and response body, so a failing call shows the server's answer. Otherwise the body is
    /// parsed as JSON, and an empty body would make the parse throw.
    /// </summary>
    private async Task<JsonElement> SendAsync(HttpMethod method, string path, object body = null)
    {
        var response = await _host.SendAsync(method, path, body);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{method} {path}: {(int)response.StatusCode} {text}");
        return JsonDocument.Parse(text).RootElement;
    }

    private Task<JsonElement> GetAsync(string path) => SendAsync(HttpMethod.Get, path);

    /// <summary>
    /// Builds one filter in the shape the search endpoints take: type, field and value.
    /// </summary>
    private static object Equal(string field, object value) => new { type = "Equal", field, value };

    /// <summary>
    /// Runs sql on the fixture database, binding values in order to $1, $2 and so on. {schema} is
    /// replaced by the fixture's quoted schema name, so the rows land in the tables the API reads.
    /// </summary>
    private async Task ExecuteAsync(string sql, params object[] values)
    {
        await using var connection = new NpgsqlConnection(_fixture.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql.Replace("{schema}", "\"" + _fixture.SchemaName + "\""), connection);
        foreach (var value in values)
            command.Parameters.Add(new NpgsqlParameter { Value = value });
        await command.ExecuteNonQueryAsync();
    }

    [Fact]
    public async Task ProcessIsReadUpdatedAndFoundByItsNewCalendar()
    {
        var processId = await CreateInstanceAsync();

        var process = await GetAsync($"data/processes/{processId}");
        // The update reports one changed row. The search right after it finds the process by its
        // new CalendarName, so the change is visible to the next request.
        var updated = await SendAsync(HttpMethod.Put, $"data/processes/{processId}", new { calendarName = "Work" });
        var found = await SendAsync(HttpMethod.Post, "search/processes",
            new { filters = new[] { Equal("CalendarName", "Work") }, skip = 0, take = 10 });

        Assert.Equal("Draft", process.GetProperty("activityName").GetString());
        Assert.Equal(1, updated.GetProperty("updatedCount").GetInt64());
        Assert.Equal(1, found.GetProperty("total").GetInt64());
        Assert.Equal(processId, found.GetProperty("items")[0].GetProperty("id").GetGuid());
    }

    [Fact]
    public async Task SchemeReadFromTheEngineIsStoredUnderANewCodeRetaggedAndDeleted()
    {
        // The stored scheme is read first, and its scheme property is posted back unchanged under
        // Order2.
        var stored = await GetAsync($"data/schemes/{Code}");
        // Without a licence one scheme code is stored, so the new code takes the old one's place.
        await SendAsync(HttpMethod.Delete, $"data/schemes/{Code}");

        // The copy starts with tag a. The later update to b must replace it rather than add to it,
        // in both tag lists checked below.
        await SendAsync(HttpMethod.Post, "data/schemes/Order2",
            new { scheme = stored.GetProperty("scheme"), canBeInlined = false, inlinedSchemes = Array.Empty<string>(), tags = new[] { "a" } });
        // Tags alone are written into the stored scheme too, read in the same transaction.
        var retagged = await SendAsync(HttpMethod.Put, "data/schemes/Order2", new { tags = new[] { "b" } });
        var copy = await GetAsync("data/schemes/Order2");
        var deleted = await SendAsync(HttpMethod.Delete, "data/schemes/Order2");

        Assert.Equal(1, retagged.GetProperty("updatedCount").GetInt64());
        Assert.Equal(["b"], copy.GetProperty("tags").EnumerateArray().Select(t => t.GetString()));
        Assert.Equal(["b"], copy.GetProperty("scheme").GetProperty("tags").EnumerateArray().Select(t => t.GetString()));
        // The copy keeps both activities of the original scheme, Draft and Done.
        Assert.Equal(2, copy.GetProperty("scheme").GetProperty("Activities").GetArrayLength());
        Assert.Equal(1, deleted.GetProperty("deletedCount").GetInt64());
        Assert.Equal(HttpStatusCode.NotFound, (await _host.SendAsync(HttpMethod.Get, "data/schemes/Order2")).StatusCode);
    }

    [Fact]
    public async Task ParametersOfAProcessAreReadCreatedChangedAndDeleted()
    {
        // Amount is set as 1500.5 at creation and read back as a decimal, matching its Decimal
        // type in the scheme.
        var processId = await CreateInstanceAsync(new[] { new { name = "Amount", value = 1500.5, purpose = "Persistence" } });
        var path = $"data/processes/{processId}/parameters";

        var amount = await GetAsync(path + "/Amount");
        // Note is not declared in the scheme. It is created with "hi", changed to "bye", read to
        // show the last write wins, and then deleted as one row.
        await SendAsync(HttpMethod.Post, path + "/Note", new { value = "hi" });
        await SendAsync(HttpMethod.Put, path + "/Note", new { value = "bye" });
        var note = await GetAsync(path + "/Note");
        var deleted = await SendAsync(HttpMethod.Delete, path + "/Note");

        Assert.Equal(1500.5m, amount.GetProperty("value").GetDecimal());
        Assert.Equal("bye", note.GetProperty("value").GetString());
        Assert.Equal(1, deleted.GetProperty("deletedCount").GetInt64());
    }

    [Fact]
    public async Task TimerIsCreatedIgnoredFoundByTheFlagAndDeletedWithTheCollection()
    {
        var processId = await CreateInstanceAsync();
        var path = $"data/processes/{processId}/timers";

        // The time is sent in UTC and compared as 2030-01-02 03:04:05. DateTime equality ignores
        // Kind, so only the clock value matters.
        await SendAsync(HttpMethod.Post, path + "/Reminder", new { rootProcessId = processId, nextExecutionDateTime = "2030-01-02T03:04:05Z", ignore = false });
        await SendAsync(HttpMethod.Put, path + "/Reminder", new { ignore = true });
        // Both filters must hold, Ignore set by the update and this process's id, so timers of
        // other processes are not counted.
        var found = await SendAsync(HttpMethod.Post, "search/processes/timers", new { filters = new[] { Equal("Ignore", true), Equal("ProcessId", processId) } });
        // Deleting the timers path without a name removes the whole collection, which holds only
        // the one timer here.
        var deleted = await SendAsync(HttpMethod.Delete, path);

        var timer = Assert.Single(found.GetProperty("items").EnumerateArray());
        Assert.Equal(new DateTime(2030, 1, 2, 3, 4, 5), timer.GetProperty("nextExecutionDateTime").GetDateTime());
        Assert.Equal(1, deleted.GetProperty("deletedCount").GetInt64());
    }

    [Fact]
    public async Task GlobalParameterIsCreatedFoundByPartOfItsNameChangedAndDeleted()
    {
        // The value is a JSON object. After the update, searching for hem matches Theme by part of
        // its name and returns the red value.
        await SendAsync(HttpMethod.Post, "data/global-parameters/Settings/Theme", new { value = new { color = "blue" } });
        await SendAsync(HttpMethod.Put, "data/global-parameters/Settings/Theme", new { value = new { color = "red" } });
        var found = await SendAsync(HttpMethod.Post, "search/global-parameters", new { search = "hem" });
        var deleted = await SendAsync(HttpMethod.Delete, "data/global-parameters/Settings/Theme");

        var parameter = Assert.Single(found.GetProperty("items").EnumerateArray());
        Assert.Equal("red", parameter.GetProperty("value").GetProperty("color").GetString());
        Assert.Equal(1, deleted.GetProperty("deletedCount").GetInt64());
    }

    [Fact]
    public async Task InboxEntryIsReadWithItsCommandsAndDeleted()
    {
        var processId = await CreateInstanceAsync();
        // The two commands are stored as one comma-separated text, Submit,Reject. The API returns
        // them as a JSON array in that order.
        await ExecuteAsync("INSERT INTO {schema}.\"WorkflowInbox\" (\"Id\", \"ProcessId\", \"IdentityId\", \"AddingDate\", \"AvailableCommands\") VALUES ($1, $2, 'alice', now(), 'Submit,Reject')",
            Guid.NewGuid(), processId);
        var path = $"data/processes/{processId}/inbox-entries";

        var entry = await GetAsync(path + "/alice");
        var deleted = await SendAsync(HttpMethod.Delete, path + "/alice");

        Assert.Equal(["Submit", "Reject"], entry.GetProperty("availableCommands").EnumerateArray().Select(c => c.GetString()));
        Assert.Equal(1, deleted.GetProperty("deletedCount").GetInt64());
    }

    [Fact]
    public async Task ApprovalIsListedReadAndDeleted()
    {
        var processId = await CreateInstanceAsync();
        var approvalId = Guid.NewGuid();
        // AllowedTo is stored as 'bob,carol' and comes back split into two entries, bob and carol.
        await ExecuteAsync("INSERT INTO {schema}.\"WorkflowApprovalHistory\" (\"Id\", \"ProcessId\", \"IdentityId\", \"AllowedTo\", \"Sort\", \"InitialState\", \"DestinationState\", \"TriggerName\") VALUES ($1, $2, 'bob', 'bob,carol', 1, 'Draft', 'Done', 'Submit')",
            approvalId, processId);
        var path = $"data/processes/{processId}/approvals";

        var list = await GetAsync(path);
        var approval = await GetAsync($"{path}/{approvalId}");
        var deleted = await SendAsync(HttpMethod.Delete, $"{path}/{approvalId}");

        Assert.Equal(1, list.GetProperty("total").GetInt64());
        Assert.Equal(["bob", "carol"], approval.GetProperty("allowedTo").EnumerateArray().Select(c => c.GetString()));
        Assert.Equal(1, deleted.GetProperty("deletedCount").GetInt64());
    }

    [Fact]
    public async Task TransitionWrittenByACommandIsListedAndDeleted()
    {
        var processId = await CreateInstanceAsync();
        // The scheme has only the Submit command, so executing the first command available to
        // alice moves the process from Draft to Done and records that transition.
        var available = await _host.PostAsync("rpc/get-available-commands", new { processId, identityIds = new[] { "alice" } });
        await _host.PostAsync("rpc/execute-command", new { command = available.GetProperty("availableCommands")[0], identityId = "alice" });
        var path = $"data/processes/{processId}/transitions";

        var list = await GetAsync(path);
        // The whole transition list of the process is deleted in one call, and it holds one row.
        var deleted = await SendAsync(HttpMethod.Delete, path);

        var transition = Assert.Single(list.GetProperty("items").EnumerateArray());
        Assert.Equal("Draft", transition.GetProperty("fromActivityName").GetString());
        Assert.Equal("Done", transition.GetProperty("toActivityName").GetString());
        Assert.Equal(1, deleted.GetProperty("deletedCount").GetInt64());
    }

    [Fact]
    public async Task StatusOfAProcessIsReadAndFoundById()
    {
        var processId = await CreateInstanceAsync();

        var status = await GetAsync($"data/statuses/{processId}");
        // Filtering by Id finds the created process and nothing else, so total is 1.
        var found = await SendAsync(HttpMethod.Post, "search/statuses", new { filters = new[] { Equal("Id", processId) }, take = 5 });

        Assert.Equal(processId, status.GetProperty("id").GetGuid());
        Assert.Equal(1, found.GetProperty("total").GetInt64());
    }

    [Fact]
    public async Task RunningRuntimeIsListedAndReadById()
    {
        // At least one runtime is expected in the list. The first one's id is read back on its
        // own, and an unknown id answers 404.
        var runtimes = await GetAsync("data/runtimes");
        var id = runtimes.GetProperty("items")[0].GetProperty("id").GetString();

        var runtime = await GetAsync($"data/runtimes/{id}");

        Assert.Equal(id, runtime.GetProperty("id").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await _host.SendAsync(HttpMethod.Get, "data/runtimes/none")).StatusCode);
    }
}
