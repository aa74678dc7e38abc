/*
 * Checks which identities may run which commands of a Doc process, and how commands recorded
 * offline are replayed. Each test stores a copy of the Doc scheme under its own code and runs on a
 * fresh runtime where the Author and Manager roles resolve to one identity each. The submit helper
 * brings a process to Review, where only the manager identity has commands. The actors test
 * compares results through a sorted text form, the offline test replays a shuffled list across two
 * processes, and the approval-map test reads per-identity routes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Model.ApprovalMap;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Plugins;
using Xunit;

namespace RenvoVio.Workflow.PostgreSQL.Tests;

/// <summary>
/// The actors API and the offline API (commands recorded offline, approval map), on a started
/// runtime with the approval plugin and the PostgreSQL provider. The author alice submits a
/// document; the manager bob approves it (Direct) or rejects it (Reverse).
/// </summary>
public class ActorsAndOfflineApiTests : IClassFixture<PostgresFixture>
{
    /// <summary>
    /// Every transition is command-triggered and restricted to one actor. Reject is the only
    /// Reverse transition, which the classifier-filtered queries below rely on.
    /// </summary>
    private const string Doc = """
        <Process Name="Doc">
          <Actors>
            <Actor Name="Author" Rule="CheckRole" Value="Author" />
            <Actor Name="Manager" Rule="CheckRole" Value="Manager" />
          </Actors>
          <Commands><Command Name="Submit" /><Command Name="Approve" /><Command Name="Reject" /></Commands>
          <Activities>
            <Activity Name="Draft" State="Draft" IsInitial="true" />
            <Activity Name="Review" State="Review" />
            <Activity Name="Approved" State="Approved" IsFinal="true" />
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
            <Transition Name="Reject" From="Review" To="Draft" Classifier="Reverse">
              <Restrictions><Restriction Type="Allow" NameRef="Manager" /></Restrictions>
              <Triggers><Trigger Type="Command" NameRef="Reject" /></Triggers>
              <Conditions><Condition Type="Always" /></Conditions>
            </Transition>
          </Transitions>
        </Process>
        """;

    private readonly PostgresFixture _fixture;

    public ActorsAndOfflineApiTests(PostgresFixture fixture) => _fixture = fixture;

    /// <summary>
    /// A started runtime with the roles Author (alice) and Manager (bob) and the approval plugin;
    /// the scheme Doc is stored under the code given.
    /// </summary>
    private async Task RunAsync(string code, Func<WorkflowRuntime, PostgreSQLProvider, Task> test)
    {
        var provider = _fixture.CreateProvider();
        var runtime = new WorkflowRuntime(Guid.NewGuid()).WithPersistenceProvider(provider)
            .WithBuilder(new WorkflowBuilder<XElement>(provider, new XmlWorkflowParser(), provider));
        // Roles are looked up by indexer, so a role missing from this dictionary would throw; the
        // scheme only names Author and Manager.
        var roles = new Dictionary<string, string[]> { ["Author"] = new[] { "alice" }, ["Manager"] = new[] { "bob" } };
        // CheckRole actors are resolved through this delegate, which maps each role to the
        // identities in the dictionary.
        runtime.WithPlugin(new BasicPlugin { UsersInRoleAsync = (role, _) => Task.FromResult<IEnumerable<string>>(roles[role]) });
        runtime.WithPlugin(new ApprovalPlugin());
        // Renaming the process to the test's code keeps the three tests' schemes apart, each
        // stored under its own code.
        await provider.SaveSchemeAsync(code, false, null, Doc.Replace("Name=\"Doc\"", $"Name=\"{code}\""), null, null);
        await runtime.StartAsync();
        try
        {
            await test(runtime, provider);
        }
        finally
        {
            await runtime.ShutdownAsync(-1);
        }
    }

    /// <summary>
    /// Creates a process and runs its single available command as the author, leaving it in Review.
    /// Assert.Single fails if the author sees anything other than exactly one command.
    /// </summary>
    private static async Task<Guid> SubmittedAsync(WorkflowRuntime runtime, string code)
    {
        var processId = Guid.NewGuid();
        await runtime.CreateInstanceAsync(code, processId);
        var submit = Assert.Single(await runtime.GetAvailableCommandsAsync(processId, "alice"));
        Assert.True((await runtime.ExecuteCommandAsync(submit, "alice")).WasExecuted);
        return processId;
    }

    /// <summary>
    /// Renders actors and their commands in a fixed order so results can be compared as text.
    /// Actors are sorted by identity, and each actor's commands are written as Name/Classifier and
    /// sorted. For example, the manager with Approve and Reject gives the identity, a colon, then
    /// Approve/Direct,Reject/Reverse. Actors are joined by semicolons, and an empty map gives an
    /// empty string.
    /// </summary>
    private static string Show(Dictionary<string, List<CommandWithClassifier>> actors) =>
        string.Join(";", actors.OrderBy(a => a.Key).Select(a => a.Key + ":" + string.Join(",", a.Value.Select(c => $"{c.Name}/{c.Classifier}").OrderBy(c => c))));

    [Fact]
    public async Task ActorsApiListsTheActorsWithTheirCommandsByClassifier()
    {
        await RunAsync("DocActors", async (runtime, _) =>
        {
            var processId = await SubmittedAsync(runtime, "DocActors");

            // In Review the manager holds both outgoing commands; the Direct and Reverse queries
            // each keep only the transition of that classifier.
            Assert.Equal("bob:Approve/Direct,Reject/Reverse", Show(await runtime.GetAllActorsWithCommandsForAllCommandTransitionsAsync(processId)));
            Assert.Equal("bob:Approve/Direct", Show(await runtime.GetAllActorsWithCommandsForDirectCommandTransitionsAsync(processId)));
            Assert.Equal("bob:Reject/Reverse", Show(await runtime.GetAllActorsWithCommandsForReverseCommandTransitionsAsync(processId)));
            // Naming the activity queries Draft instead of the current activity, and there only
            // the author's Submit applies.
            Assert.Equal("alice:Submit/Direct", Show(await runtime.GetAllActorsWithCommandsForAllCommandTransitionsAsync(processId, activityName: "Draft")));
            var instance = await runtime.GetProcessInstanceAndFillProcessParametersAsync(processId);
            // ActorsApi over the loaded instance gives the same result as the all-classifiers
            // query for its current activity.
            Assert.Equal("bob:Approve/Direct,Reject/Reverse", Show(await new ActorsApi(runtime).GetActorsWithCommandsAsync(instance)));

            Assert.Equal(new[] { "bob" }, await runtime.GetAllActorsForDirectCommandTransitionsAsync(processId));
            Assert.Equal(new[] { "alice" }, await runtime.GetAllActorsForAllCommandTransitionsAsync(processId, activityName: "Draft"));
            // An empty classifier list selects no transitions, so no actors are returned.
            Assert.Empty(await runtime.GetAllActorsForCommandTransitionsAsync(processId, new List<TransitionClassifier>()));

            // An unknown process has no actors rather than an error.
            Assert.Empty(await runtime.GetAllActorsForAllCommandTransitionsAsync(Guid.NewGuid()));
            Assert.Empty(await runtime.GetAllActorsWithCommandsForAllCommandTransitionsAsync(Guid.NewGuid()));
        });
    }

    [Fact]
    public async Task OfflineCommandsRunInRecordedOrderPerProcessAndAFailureInterruptsOnlyItsChain()
    {
        await RunAsync("DocOffline", async (runtime, _) =>
        {
            var good = Guid.NewGuid();
            var bad = Guid.NewGuid();
            await runtime.CreateInstanceAsync("DocOffline", good);
            await runtime.CreateInstanceAsync("DocOffline", bad);
            // The base time only orders the commands; each entry adds minutes to it.
            var t = new DateTime(2024, 5, 1, 9, 0, 0);
            // Given out of their recorded order and interleaved across the two processes.
            var commands = new List<Command>
            {
                new("Approve", "bob", t.AddMinutes(2), good),
                new("Submit", "alice", t.AddMinutes(3), bad),
                new("Submit", "alice", t.AddMinutes(4), good),
                new("Submit", "alice", t.AddMinutes(1), good),
                new("Approve", "alice", t.AddMinutes(1), bad),
                new("Submit", "alice", t, Guid.Empty),
            };

            // Each process's commands run in recorded-time order. For good, Submit and then
            // Approve succeed, and the later Submit finds no command in Approved. For bad, the
            // author's Approve comes first and fails, which interrupts its chain, so its later
            // Submit does not run. The empty process id matches no process.
            var results = await new OfflineApi(runtime).ExecuteSomeCommandsAsync(commands);

            // Results come back in the order the commands were given, not the order they ran;
            // positions 0 and 3 are good's successful Approve and Submit.
            Assert.Equal(new[] { true, false, false, true, false, false }, results.Select(r => r.WasExecuted));
            Assert.Equal(commands.Select(c => c.Name), results.Select(r => r.CommandName));
            // A successful result carries the process instance it ran on.
            Assert.Equal(good, results[3].ProcessInstance.ProcessId);
            // The bad Submit is skipped because an earlier command of its process failed, while
            // the failing commands themselves report that no command was found.
            Assert.Equal("The command chain is interrupted.", results[1].Message);
            Assert.Equal("Command didn't found.", results[2].Message);
            Assert.Equal("Command didn't found.", results[4].Message);
            Assert.Equal("Process doesn't exists.", results[5].Message);
            // The good process reached Approved through its two successful commands; the bad one
            // never left Draft.
            Assert.Equal("Approved", await runtime.GetCurrentActivityNameAsync(good));
            Assert.Equal("Draft", await runtime.GetCurrentActivityNameAsync(bad));
        });
    }

    [Fact]
    public async Task ApprovalMapShowsTheRouteOfAnIdentityAndFlagsTheCurrentActivity()
    {
        await RunAsync("DocMap", async (runtime, _) =>
        {
            var processId = await SubmittedAsync(runtime, "DocMap");
            var instance = await runtime.GetProcessInstanceAndFillProcessParametersAsync(processId);
            var api = new OfflineApi(runtime);

            // The map built from the scheme alone covers every activity with all its command
            // transitions, whatever the actors.
            var whole = await api.GetApprovalMapAsync(instance.ProcessScheme);
            Assert.Equal(new[] { "Approved", "Draft", "Review" }, whole.Keys.OrderBy(k => k));
            Assert.Equal(new[] { "Approve>Approved", "Reject>Draft" }, whole["Review"].Transitions.Select(t => $"{t.Command}>{t.NextActivity}").OrderBy(t => t));

            // For the manager identity the map still lists every activity and marks Review as
            // current. Draft is left empty because Submit is restricted to the author.
            var bob = await api.GetApprovalMapAsync(instance, "bob");
            Assert.Equal(new[] { "Approved", "Draft", "Review" }, bob.Keys.OrderBy(k => k));
            Assert.Equal(new[] { "Review" }, bob.Values.Where(a => a.IsCurrent).Select(a => a.Activity));
            Assert.Empty(bob["Draft"].Transitions);

            // The author's map shows only Submit out of Draft and nothing out of the current
            // Review, whose commands belong to the manager.
            var alice = await api.GetApprovalMapAsync(instance, "alice");
            var submit = Assert.Single(alice["Draft"].Transitions);
            Assert.Equal(("Submit", "Review"), (submit.Command, submit.NextActivity));
            Assert.True(alice["Review"].IsCurrent);
            Assert.Empty(alice["Review"].Transitions);

            // An empty identity, or one in no role, gets an empty map rather than an error.
            Assert.Empty(await api.GetApprovalMapAsync(instance, ""));
            Assert.Empty(await api.GetApprovalMapAsync(instance, "carol"));
        });
    }
}
