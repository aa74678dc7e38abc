/*
 * The class shares one PostgresFixture across its tests. The test saves the Review scheme through
 * a provider, starts a host, creates one instance, and then moves it by state and activity names
 * through the rpc/ endpoints, reading the current state or activity after each move. Review has an
 * automatic, always-true transition to Approved. Any step that executes from Review therefore ends
 * in Approved, while steps without execution leave the process where it was set.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.PostgreSQL.Tests;
using Xunit;

namespace RenvoVio.Workflow.Api.Tests;

/// <summary>
/// The Workflow API's state operations (RPC) over a real runtime on PostgreSQL, called through HTTP.
/// </summary>
public class StateOperationsTests : IClassFixture<PostgresFixture>
{
    private const string Code = "Review";

    /// <summary>
    /// Only Draft and Review carry IsForSetState, so they are the two states the set-state queries
    /// return; Approved is final and not offered.
    /// </summary>
    private const string Scheme = """
        <Process Name="Review">
          <Activities>
            <Activity Name="Draft" State="Draft" IsInitial="true" IsForSetState="true" />
            <Activity Name="Review" State="Review" IsForSetState="true" />
            <Activity Name="Approved" State="Approved" IsFinal="true" />
          </Activities>
          <Transitions>
            <Transition Name="Approve" From="Review" To="Approved" Classifier="Direct">
              <Triggers><Trigger Type="Auto" /></Triggers>
              <Conditions><Condition Type="Always" /></Conditions>
            </Transition>
          </Transitions>
        </Process>
        """;

    private readonly PostgresFixture _fixture;

    public StateOperationsTests(PostgresFixture fixture) => _fixture = fixture;

    [Fact]
    public async Task ProcessIsMovedByStateAndActivityAndResumedWhileUnknownStateIsRefused()
    {
        await _fixture.CreateProvider().SaveSchemeAsync(Code, false, null, Scheme, null, null);
        await using var host = await ApiHost.StartAsync(_fixture);
        var processId = Guid.NewGuid();
        await host.PostAsync("rpc/create-instance", new { schemeCode = Code, processId });
        // A local helper that posts to rpc/get-current-state-name or rpc/get-current-activity-name
        // and reads stateName or activityName from the reply.
        async Task<string> Current(string what) => (await host.PostAsync($"rpc/get-current-{what}-name", new { processId })).GetProperty(what + "Name").GetString();

        var states = await host.PostAsync("rpc/get-available-states-to-set", new { processId });
        var byCode = await host.PostAsync("rpc/get-available-states-to-set-by-scheme-code", new { schemeCode = Code });
        var initial = await host.PostAsync("rpc/get-initial-state", new { schemeCode = Code });
        // Both the per-instance query and the scheme-code query are expected to list Draft then
        // Review, in scheme order.
        Assert.Equal(["Draft", "Review"], states.GetProperty("availableStates").EnumerateArray().Select(s => s.GetProperty("name").GetString()));
        Assert.Equal(["Draft", "Review"], byCode.GetProperty("availableStates").EnumerateArray().Select(s => s.GetProperty("name").GetString()));
        Assert.Equal("Draft", initial.GetProperty("state").GetProperty("name").GetString());

        // Without execution the process stays in Review; resuming runs its automatic transition.
        await host.PostAsync("rpc/set-state-without-execution", new { processId, stateName = "Review" });
        Assert.Equal("Review", await Current("state"));
        // wasExecuted is true because the automatic Review-to-Approved transition runs on resume.
        Assert.True((await host.PostAsync("rpc/resume", new { processId })).GetProperty("wasExecuted").GetBoolean());
        Assert.Equal("Approved", (await host.PostAsync("rpc/get-current-state", new { processId })).GetProperty("state").GetProperty("name").GetString());

        // Setting Review with execution runs the automatic transition at once, so the current
        // activity reads Approved, not Review.
        await host.PostAsync("rpc/set-state-with-execution", new { processId, stateName = "Review" });
        Assert.Equal("Approved", await Current("activity"));
        // Setting the activity without execution moves the process back to Draft, and no
        // transition follows.
        await host.PostAsync("rpc/set-activity-without-execution", new { processId, activityName = "Draft" });
        Assert.Equal("Draft", await Current("activity"));
        await host.PostAsync("rpc/set-activity-with-execution", new { processId, activityName = "Review" });
        Assert.Equal("Approved", await Current("activity"));

        // For an unknown state name, the test expects ActivityNotFoundException itself to reach
        // the caller, and the check below shows the process did not move.
        await Assert.ThrowsAsync<ActivityNotFoundException>(() => host.PostAsync("rpc/set-state-with-execution", new { processId, stateName = "Nowhere" }));
        Assert.Equal("Approved", await Current("activity"));
    }
}
