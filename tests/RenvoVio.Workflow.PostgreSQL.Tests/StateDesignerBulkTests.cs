/*
 * Runs the workflow runtime end to end against PostgreSQL. Each test passes a scheme code and a
 * body to RunAsync, which builds a runtime on a fresh provider, saves the Doc scheme under that
 * code, starts the runtime and shuts it down after the body. The Doc scheme moves from Draft to
 * Review to Approved by commands limited to the Author and Manager roles, then goes on
 * automatically to the final Archived. The tests check set state with and without execution, a
 * round trip through the designer API, and bulk creation and command execution with a result for
 * each item.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Runtime.Bulk;
using RenvoVio.Workflow.Plugins;
using Xunit;

namespace RenvoVio.Workflow.PostgreSQL.Tests;

/// <summary>
/// Set state, the designer API and the bulk API, through a started runtime on the PostgreSQL
/// provider.
/// </summary>
public class StateDesignerBulkTests : IClassFixture<PostgresFixture>
{
    /// <summary>
    /// Archived is the only activity without IsForSetState. The Archive transition has an Auto
    /// trigger and no restriction, so reaching Approved by execution goes straight on to Archived.
    /// RunAsync rewrites the Name attribute so that each test stores a scheme under its own code.
    /// </summary>
    private const string Doc = """
        <Process Name="Doc">
          <Actors>
            <Actor Name="Author" Rule="CheckRole" Value="Author" />
            <Actor Name="Manager" Rule="CheckRole" Value="Manager" />
          </Actors>
          <Commands><Command Name="Submit" /><Command Name="Approve" /></Commands>
          <Activities>
            <Activity Name="Draft" State="Draft" IsInitial="true" IsForSetState="true" />
            <Activity Name="Review" State="Review" IsForSetState="true" />
            <Activity Name="Approved" State="Approved" IsForSetState="true" />
            <Activity Name="Archived" State="Archived" IsFinal="true" />
          </Activities>
          <Transitions>
            <Transition Name="Submit" From="Draft" To="Review" Classifier="Direct">
              <Restrictions><Restriction Type="Allow" NameRef="Author" /></Restrictions>
              <Triggers><Trigger Type="Command" NameRef="Submit" /></Triggers>
              <Conditions><Condition Type="Always" /></Conditions>
            </Transition>
            <Transition Name="Approve" From="Review" To="Approved" Classifier="Direct">
              <Restrictions><Restriction Type="Allow" NameRef="Manager" /></Restrictions>
              <Triggers><Trigger Type="Command" NameRef="Approve" /></Triggers>
              <Conditions><Condition Type="Always" /></Conditions>
            </Transition>
            <Transition Name="Archive" From="Approved" To="Archived" Classifier="Direct">
              <Triggers><Trigger Type="Auto" /></Triggers>
              <Conditions><Condition Type="Always" /></Conditions>
            </Transition>
          </Transitions>
        </Process>
        """;

    private readonly PostgresFixture _fixture;

    public StateDesignerBulkTests(PostgresFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// A started runtime as the program joins it, with the roles Author (alice) and Manager (boss);
    /// the scheme Doc is stored under the code given.
    /// </summary>
    private async Task RunAsync(string code, Func<WorkflowRuntime, PostgreSQLProvider, Task> test)
    {
        // Each run gets its own provider from the fixture and a runtime with a new id.
        var provider = _fixture.CreateProvider();
        var runtime = new WorkflowRuntime(Guid.NewGuid())
            .WithPersistenceProvider(provider)
            .WithBuilder(new WorkflowBuilder<XElement>(provider, new XmlWorkflowParser(), provider));
        var roles = new Dictionary<string, string[]> { ["Author"] = new[] { "alice" }, ["Manager"] = new[] { "boss" } };
        // The plugin resolves role members from the dictionary. A role missing from it would make
        // the indexer throw KeyNotFoundException, so the scheme may name only Author and Manager.
        runtime.WithPlugin(new BasicPlugin { UsersInRoleAsync = (role, _) => Task.FromResult<IEnumerable<string>>(roles[role]) });
        // The scheme is saved before StartAsync, with its Name replaced by the code so that the
        // stored scheme matches the code later given to CreateInstanceAsync. For example, the code
        // "DocBulk" is stored with Name="DocBulk".
        await provider.SaveSchemeAsync(code, false, null, Doc.Replace("Name=\"Doc\"", $"Name=\"{code}\""), null, null);
        await runtime.StartAsync();
        try
        {
            await test(runtime, provider);
        }
        finally
        {
            // Shutdown is in finally so that the runtime is stopped even when an assertion in the
            // body throws.
            await runtime.ShutdownAsync(-1);
        }
    }

    [Fact]
    public async Task SetStateMovesTheProcessWithOrWithoutExecution()
    {
        await RunAsync("DocState", async (runtime, _) =>
        {
            var executed = Guid.NewGuid();
            await runtime.CreateInstanceAsync("DocState", executed);

            // Executing Approved runs its automatic transition on to the final Archived.
            await runtime.SetStateAsync(new SetStateParams(executed, "Approved"));
            Assert.Equal("Archived", await runtime.GetCurrentActivityNameAsync(executed));
            // Finalized follows from Archived being marked IsFinal.
            Assert.Equal(ProcessStatus.Finalized, await runtime.GetProcessStatusAsync(executed));

            var moved = Guid.NewGuid();
            await runtime.CreateInstanceAsync("DocState", moved);
            var instance = await runtime.GetProcessInstanceAndFillProcessParametersAsync(moved);
            // This call takes the activity object from the instance's own scheme and an instance
            // with its parameters filled, not a state name. The process lands in Approved without
            // the Auto transition running, so it stays there and Idled.
            await runtime.SetActivityWithoutExecutionAsync(instance.ProcessScheme.FindActivity("Approved"), instance);

            Assert.Equal("Approved", await runtime.GetCurrentActivityNameAsync(moved));
            Assert.Equal(ProcessStatus.Idled, await runtime.GetProcessStatusAsync(moved));
            // The history records the jump as a single step from the initial Draft straight to
            // Approved.
            var last = (await runtime.GetProcessHistoryAsync(moved)).Last();
            Assert.Equal(("Draft", "Approved"), (last.FromActivityName, last.ToActivityName));

            // Archived lacks IsForSetState, so SetState by that name fails with
            // ActivityNotFoundException and leaves the status unchanged.
            await Assert.ThrowsAsync<ActivityNotFoundException>(() => runtime.SetStateAsync(new SetStateParams(moved, "Archived")));
            Assert.Equal(ProcessStatus.Idled, await runtime.GetProcessStatusAsync(moved));
        });
    }

    [Fact]
    public async Task DesignerSavesAndLoadsAScheme()
    {
        await RunAsync("DocDesigner", async (runtime, _) =>
        {
            // Builds the form fields that the designer API reads. data defaults to null because a
            // load needs no payload.
            NameValueCollection Request(string operation, string code, string data = null) =>
                new() { ["operation"] = operation, ["schemecode"] = code, ["data"] = data };

            // With catchExceptions set, failure comes back in the second tuple element. The reply
            // text is used as the assertion message so that a failure shows it.
            var (loaded, failed) = await runtime.DesignerAPIAsync(Request("load", "DocDesigner"), catchExceptions: true);
            Assert.False(failed, loaded);
            // The loaded JSON is edited in place: Draft's State becomes Written, and then the
            // whole object is saved back.
            var scheme = JObject.Parse(loaded);
            ((JArray)scheme["Activities"]).Where(a => (string)a["Name"] == "Draft").Single()["State"] = "Written";

            var (saved, saveFailed) = await runtime.DesignerAPIAsync(Request("save", "DocDesigner", scheme.ToString()), catchExceptions: true);
            Assert.False(saveFailed, saved);
            // A save can succeed as a call and still report failure in its body, so IsSuccess is
            // checked separately.
            Assert.True(JObject.Parse(saved).Value<bool>("IsSuccess"), saved);

            (loaded, failed) = await runtime.DesignerAPIAsync(Request("load", "DocDesigner"), catchExceptions: true);
            Assert.False(failed, loaded);
            // The reload checks order as well as values. Only Draft changed; every other activity
            // still has a state equal to its name.
            var activities = JObject.Parse(loaded)["Activities"].Select(a => ((string)a["Name"], (string)a["State"]));
            Assert.Equal(new[] { ("Draft", "Written"), ("Review", "Review"), ("Approved", "Approved"), ("Archived", "Archived") }, activities);
        });
    }

    [Fact]
    public async Task BulkCreationAndCommandsReportEachResult()
    {
        await RunAsync("DocBulk", async (runtime, _) =>
        {
            // Three valid ids and one request for a scheme that does not exist give four results
            // keyed by process id.
            var ids = Enumerable.Range(0, 3).Select(_ => Guid.NewGuid()).ToList();
            var created = await runtime.Bulk.CreateInstanceAsync(ids.Select(id => new CreateInstanceParams("DocBulk", id))
                .Append(new CreateInstanceParams("NoSuchScheme", Guid.NewGuid())), maxDegreeOfParallelism: 2);

            Assert.Equal(4, created.Count);
            Assert.All(ids, id => Assert.Equal(BulkTaskState.Completed, created[id].State));
            // Exactly one result fails, the NoSuchScheme one, and it carries its exception.
            Assert.NotNull(Assert.Single(created.Values, r => r.State == BulkTaskState.Failed).Exception);

            var commands = await runtime.Bulk.GetAvailableCommandsAsync(ids, "alice");
            // Each new Draft instance offers alice exactly one command, Submit, because she holds
            // Author. Single fails if any instance offers a different number.
            var submits = commands.Values.Select(r => Assert.Single(r.Result)).ToList();
            var results = await runtime.Bulk.ExecuteCommandAsync(submits, "alice", null);

            // Keys are compared sorted so that the check does not depend on the order of the bulk
            // results.
            Assert.Equal(ids.OrderBy(i => i), results.Keys.OrderBy(i => i));
            Assert.All(results.Values, r => Assert.True(r.State == BulkTaskState.Completed && r.Result.WasExecuted));
            foreach (var id in ids)
                Assert.Equal("Review", await runtime.GetCurrentActivityNameAsync(id));

            // Running the same command objects again finds the processes in Review, where Submit
            // does not apply. Each task completes but reports WasExecuted false.
            var again = await runtime.Bulk.ExecuteCommandAsync(submits, "alice", null);
            Assert.All(again.Values, r => Assert.True(r.State == BulkTaskState.Completed && !r.Result.WasExecuted));
            // With throwOnError, a command for an unknown process surfaces as an
            // AggregateException instead of a Failed entry.
            await Assert.ThrowsAsync<AggregateException>(() => runtime.Bulk.ExecuteCommandAsync(
                new[] { new WorkflowCommand { ProcessId = Guid.NewGuid(), CommandName = "Submit" } }, "alice", null, throwOnError: true));
        });
    }
}
