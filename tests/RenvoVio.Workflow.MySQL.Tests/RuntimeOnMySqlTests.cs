/*
 * Integration tests that run the workflow runtime, with its XML builder, on a MySQL provider from
 * the shared fixture, starting from scheme XML and observing results through runtime and provider
 * calls. Most tests save a scheme, start a runtime configured with rules or plugins, run their
 * checks, and shut the runtime down in a finally block through RunAsync. The Expense scheme is the
 * main fixture: its Amount parameter picks the path on Submit, and its Review activity forks an
 * automatic subprocess into Check. Actor rules come from the IsUserRule nested type or the basic
 * plugin, and WaitForAsync polls for effects that the started runtime produces in the background.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Plugins;
using Xunit;

namespace RenvoVio.Workflow.MySQL.Tests;

/// <summary>
/// The runtime and its builder on the MySQL provider: schemes, instances, commands, history,
/// parameters, subprocesses, the approval plugin, timers and the runtime record.
/// </summary>
public class RuntimeOnMySqlTests : IClassFixture<MySqlFixture>
{
    /// <summary>
    /// The condition for transitions that should always fire once triggered, reused by the Expense
    /// and timer schemes.
    /// </summary>
    private const string Always = "<Condition Type=\"Always\" />";

    /// <summary>
    /// Submit by alice goes to Review when Amount exceeds 1000 and straight to Approved otherwise;
    /// Review then forks an automatic subprocess into Check, which bob's Verify takes back to
    /// Review.
    /// </summary>
    private static readonly string Expense = $"""
        <Process Name="Expense">
          <Actors>
            <Actor Name="Author" Rule="IsUser" Value="alice" />
            <Actor Name="Manager" Rule="IsUser" Value="bob" />
          </Actors>
          <Parameters><Parameter Name="Amount" Type="Decimal" Purpose="Persistence" /></Parameters>
          <Commands><Command Name="Submit" /><Command Name="Verify" /><Command Name="Approve" /></Commands>
          <Activities>
            <Activity Name="Draft" State="Draft" IsInitial="true" IsForSetState="true" />
            <Activity Name="Review" State="Review" IsForSetState="true" />
            <Activity Name="Check" State="Check" />
            <Activity Name="Approved" State="Approved" IsFinal="true" IsForSetState="true" />
          </Activities>
          <Transitions>
            {Move("SubmitLarge", "Draft", "Review", "Author", "Submit", "<Condition Type=\"Expression\"><Expression>@Amount &gt; 1000</Expression></Condition>")}
            {Move("SubmitSmall", "Draft", "Approved", "Author", "Submit", "<Condition Type=\"Otherwise\" />")}
            {Move("StartCheck", "Review", "Check", null, null, Always, fork: true)}
            {Move("Verify", "Check", "Review", "Manager", "Verify", Always, fork: true)}
            {Move("Approve", "Review", "Approved", "Manager", "Approve", Always)}
          </Transitions>
        </Process>
        """;

    /// <summary>
    /// A null actor leaves the transition unrestricted and a null command makes it automatic; the
    /// bool is interpolated as True or False for IsFork.
    /// </summary>
    private static string Move(string name, string from, string to, string actor, string command, string condition, bool fork = false) =>
        $"<Transition Name=\"{name}\" From=\"{from}\" To=\"{to}\" Classifier=\"Direct\" IsFork=\"{fork}\">" +
        (actor == null ? "" : $"<Restrictions><Restriction Type=\"Allow\" NameRef=\"{actor}\" /></Restrictions>") +
        (command == null ? "<Triggers><Trigger Type=\"Auto\" /></Triggers>" : $"<Triggers><Trigger Type=\"Command\" NameRef=\"{command}\" /></Triggers>") +
        $"<Conditions>{condition}</Conditions></Transition>";

    private readonly MySqlFixture _fixture;

    public RuntimeOnMySqlTests(MySqlFixture fixture) => _fixture = fixture;

    private WorkflowRuntime NewRuntime(MySQLProvider provider) =>
        new WorkflowRuntime(Guid.NewGuid()).WithPersistenceProvider(provider)
            .WithBuilder(new WorkflowBuilder<XElement>(provider, new XmlWorkflowParser(), provider));

    /// <summary>Saves the scheme, runs the test on a started runtime, shuts it down.</summary>
    private async Task RunAsync(string scheme, Func<WorkflowRuntime, string, Task> test, Action<WorkflowRuntime> configure = null)
    {
        // The scheme's own Name attribute serves as its code, so the saved code and the one
        // created instances use always match.
        var code = XElement.Parse(scheme).Attribute("Name")!.Value;
        var provider = _fixture.CreateProvider();
        await provider.SaveSchemeAsync(code, false, null, scheme, null, null);
        var runtime = NewRuntime(provider);
        // Configuration runs before StartAsync, so rule providers and plugins are registered
        // before the runtime begins work.
        configure?.Invoke(runtime);
        await runtime.StartAsync();
        // Shutdown sits in finally so a failing assertion still stops the runtime and its
        // background work.
        try { await test(runtime, code); }
        finally { await runtime.ShutdownAsync(-1); }
    }

    private static Task RunExpenseAsync(RuntimeOnMySqlTests tests, Func<WorkflowRuntime, Task> test) =>
        tests.RunAsync(Expense, (runtime, _) => test(runtime), runtime => runtime.WithRuleProvider(new IsUserRule(), new List<string> { "Expense" }));

    private static async Task<Guid> CreateExpenseAsync(WorkflowRuntime runtime, decimal amount)
    {
        var processId = Guid.NewGuid();
        // Alice is the creating identity and Amount is set as a persistent parameter, so the
        // transition conditions can read it.
        var parameters = new CreateInstanceParams("Expense", processId) { IdentityId = "alice" };
        parameters.AddPersistentParameter("Amount", amount);
        await runtime.CreateInstanceAsync(parameters);
        return processId;
    }

    private static async Task<CommandExecutionResult> ExecuteAsync(WorkflowRuntime runtime, Guid processId, string identity, string command)
    {
        // Commands are listed for the given identity, so Single fails unless exactly one command
        // of that name is available to it, and restrictions are checked again on execution.
        var commands = await runtime.GetAvailableCommandsAsync(processId, identity);
        return await runtime.ExecuteCommandAsync(commands.Single(c => c.CommandName == command), identity, checkRestrictions: true);
    }

    [Fact]
    public async Task BuilderStoresOneProcessSchemeOfTheDesignerSchemeAndFindsItByIdCodeAndProcess()
    {
        var code = "Scheme" + Guid.NewGuid().ToString("N");
        var provider = _fixture.CreateProvider();
        // The scheme is renamed to a fresh code, so its process scheme is built here and not found
        // from another test.
        await provider.SaveSchemeAsync(code, false, null, Expense.Replace("\"Expense\"", $"\"{code}\""), null, null);
        var runtime = NewRuntime(provider);
        // Bound without starting the runtime, as only builder and lookup calls follow.
        provider.Init(runtime);

        var process = await runtime.Builder.CreateNewProcessAsync(Guid.NewGuid(), code, null);
        var again = await runtime.Builder.CreateNewProcessAsync(Guid.NewGuid(), code, null);
        // Only the first process is stored, so the lookup by process id finds that one.
        await provider.InitializeProcessAsync(process);

        // Two processes built from the same designer scheme share one stored process scheme.
        Assert.Equal(process.SchemeId, again.SchemeId);
        var byId = await provider.GetProcessSchemeBySchemeIdAsync(process.SchemeId);
        var byProcess = await provider.GetProcessSchemeByProcessIdAsync(process.ProcessId);
        var byCode = await provider.GetProcessSchemeWithParametersAsync(code, null, true, null);
        Assert.All(new[] { byId, byProcess, byCode }, s => Assert.Equal((process.SchemeId, code, false), (s.Id, s.SchemeCode, s.IsObsolete)));
        // The stored process scheme keeps the activities in scheme order, so the first is Draft.
        Assert.Equal("Draft", byProcess.Scheme.Element("Activities")!.Elements().First().Attribute("Name")!.Value);
    }

    [Fact]
    public Task CommandMovesTheInstanceByItsParameterAndWritesStatusAndHistory() => RunExpenseAsync(this, async runtime =>
    {
        // 250 is not above 1000, so Submit takes SubmitSmall straight to the final Approved
        // activity.
        var processId = await CreateExpenseAsync(runtime, 250m);
        Assert.Equal(ProcessStatus.Idled, await runtime.GetProcessStatusAsync(processId));
        Assert.Equal(250m, (await runtime.GetProcessInstanceAndFillProcessParametersAsync(processId)).GetParameter<decimal>("Amount"));
        // Bob is only the Manager, and the Draft transitions are allowed for the Author alone.
        Assert.Empty(await runtime.GetAvailableCommandsAsync(processId, "bob"));

        var result = await ExecuteAsync(runtime, processId, "alice", "Submit");

        Assert.True(result.WasExecuted, result.Message);
        Assert.Equal("Approved", await runtime.GetCurrentActivityNameAsync(processId));
        Assert.Equal(ProcessStatus.Finalized, await runtime.GetProcessStatusAsync(processId));
        // A single transition was taken, so there is one history record naming the command and the
        // executor.
        var history = Assert.Single(await runtime.GetProcessHistoryAsync(processId));
        Assert.Equal(("Draft", "Approved", "Submit", "alice"), (history.FromActivityName, history.ToActivityName, history.TriggerName, history.ExecutorIdentityId));
    });

    [Fact]
    public Task ForkStartsASubprocessAndDeletingTheInstanceRemovesBoth() => RunExpenseAsync(this, async runtime =>
    {
        // 5000 is above 1000, so Submit goes to Review, whose automatic fork starts the
        // subprocess; a second instance checks that the delete below stays within one tree.
        var processId = await CreateExpenseAsync(runtime, 5000m);
        var other = await CreateExpenseAsync(runtime, 5000m);
        await ExecuteAsync(runtime, processId, "alice", "Submit");

        // The fork runs after the command returns, so the tree is polled until one child appears.
        var subprocess = Assert.Single(await WaitForAsync(async () => (await runtime.GetProcessInstancesTreeAsync(processId)).Children, s => s.Count == 1));
        Assert.Equal("Check", await runtime.GetCurrentActivityNameAsync(subprocess.Id));

        // Deleting the parent also removes its subprocess, while the unrelated instance stays.
        await runtime.DeleteInstanceAsync(processId);

        Assert.False(await runtime.IsProcessExistsAsync(processId));
        Assert.False(await runtime.IsProcessExistsAsync(subprocess.Id));
        Assert.True(await runtime.IsProcessExistsAsync(other));
    });

    [Fact]
    public async Task ApprovalPluginWritesHistoryAndInboxOnTransitions()
    {
        var scheme = """
            <Process Name="Approval">
              <Actors><Actor Name="Manager" Rule="CheckRole" Value="Manager" /></Actors>
              <Parameters><Parameter Name="Comment" Type="String" Purpose="Temporary" /></Parameters>
              <Commands><Command Name="Approve"><InputParameters><ParameterRef Name="Comment" NameRef="Comment" /></InputParameters></Command></Commands>
              <Activities>
                <Activity Name="Draft" State="Draft" IsInitial="true" IsForSetState="true" />
                <Activity Name="Approved" State="Approved" IsFinal="true" />
              </Activities>
              <Transitions>
                <Transition Name="Approve" From="Draft" To="Approved" Classifier="Direct"><Restrictions><Restriction Type="Allow" NameRef="Manager" /></Restrictions>
                  <Triggers><Trigger Type="Command" NameRef="Approve" /></Triggers><Conditions><Condition Type="Always" /></Conditions></Transition>
              </Transitions>
            </Process>
            """;
        // Users in role Manager resolve to boss, which gives the CheckRole actor its identity.
        var basic = new BasicPlugin { UsersInRoleAsync = (role, _) => Task.FromResult<IEnumerable<string>>(role == "Manager" ? new[] { "boss" } : Array.Empty<string>()) };
        await RunAsync(scheme, async (runtime, code) =>
        {
            var processId = Guid.NewGuid();
            await runtime.CreateInstanceAsync(code, processId);
            // On creation the plugin writes a planned record for the one outgoing transition, with
            // boss as the allowed identity and no transition time yet.
            var planned = Assert.Single(await runtime.PersistenceProvider.GetApprovalHistoryByProcessIdAsync(processId));
            Assert.Equal(("Draft", "Approved", "Approve", "boss", (DateTime?)null),
                (planned.InitialState, planned.DestinationState, planned.TriggerName, Assert.Single(planned.AllowedTo), planned.TransitionTime));
            // Boss's inbox holds the process with its one available command.
            var inbox = Assert.Single(await ((MySQLProvider)runtime.PersistenceProvider).GetInboxByIdentityIdAsync("boss"));
            Assert.Equal((processId, "Approve"), (inbox.ProcessId, Assert.Single(inbox.AvailableCommands).Name));

            var command = Assert.Single(await runtime.GetAvailableCommandsAsync(processId, "boss"));
            // The comment travels with the command as its input parameter and ends up as the
            // history record's commentary.
            command.SetParameter("Comment", "fine", true);
            await runtime.ExecuteCommandAsync(command, "boss");

            // Execution completes the same planned record rather than adding another.
            var done = Assert.Single(await runtime.PersistenceProvider.GetApprovalHistoryByProcessIdAsync(processId));
            Assert.Equal(("boss", "fine"), (done.IdentityId, done.Commentary));
            Assert.NotNull(done.TransitionTime);
            // After the move the inbox for the process is empty, and the process appears in boss's
            // outbox.
            Assert.Empty(await runtime.PersistenceProvider.GetInboxByProcessIdAsync(processId));
            Assert.Equal(processId, Assert.Single(await runtime.PersistenceProvider.GetOutboxByIdentityIdAsync("boss")).ProcessId);
        }, runtime => runtime.WithPlugin(basic).WithPlugin(new ApprovalPlugin()));
    }

    [Fact]
    public async Task StartedRuntimeWritesItsRecordRunsTheIntervalTimerAndShutsDownDead()
    {
        var code = "Timed" + Guid.NewGuid().ToString("N");
        var scheme = $"<Process Name=\"{code}\"><Timers><Timer Name=\"Tick\" Type=\"Interval\" Value=\"1s\" /></Timers><Activities>" +
                     "<Activity Name=\"Waiting\" State=\"Waiting\" IsInitial=\"true\" IsForSetState=\"true\" />" +
                     "<Activity Name=\"Done\" State=\"Done\" IsFinal=\"true\" IsForSetState=\"true\" /></Activities><Transitions>" +
                     "<Transition Name=\"OnTick\" From=\"Waiting\" To=\"Done\" Classifier=\"Direct\"><Triggers><Trigger Type=\"Timer\" NameRef=\"Tick\" /></Triggers>" +
                     $"<Conditions>{Always}</Conditions></Transition></Transitions></Process>";
        // A separate provider on the same database, used to read the runtime record before start
        // and after shutdown.
        var provider = _fixture.CreateProvider();
        WorkflowRuntime started = null;

        await RunAsync(scheme, async (runtime, _) =>
        {
            started = runtime;
            // A single started runtime records its status as Single.
            Assert.Equal(RuntimeStatus.Single, (await provider.GetWorkflowRuntimeModelAsync(runtime.Id)).Status);
            var processId = Guid.NewGuid();
            await runtime.CreateInstanceAsync(code, processId);
            // Creating the instance in Waiting registers the Tick timer for it.
            Assert.Equal("Tick", Assert.Single(await runtime.GetProcessTimersAsync(processId)).Name);

            // The activity is stored before the status, so the status is what the wait reads.
            await WaitForAsync(() => runtime.GetProcessStatusAsync(processId), s => s == ProcessStatus.Finalized);
            Assert.Equal("Done", await runtime.GetCurrentActivityNameAsync(processId));
            // Reaching the final activity removes the instance's timers.
            Assert.Empty(await runtime.GetProcessTimersAsync(processId));
        });

        // Set by the test body, so the runtime can be checked after RunAsync has shut it down.
        Assert.False(started.IsRunning);
        // Shutdown leaves the runtime's record marked Dead.
        Assert.Equal(RuntimeStatus.Dead, (await provider.GetWorkflowRuntimeModelAsync(started.Id)).Status);
    }

    /// <summary>
    /// Polls every 100 ms for up to 10 seconds; the first read happens before any delay, so a
    /// condition already met returns at once.
    /// </summary>
    private static async Task<T> WaitForAsync<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        var watch = Stopwatch.StartNew();
        var value = await read();
        while (!done(value) && watch.Elapsed < TimeSpan.FromSeconds(10))
        {
            await Task.Delay(100);
            value = await read();
        }

        // Checks the last read again, so a timeout fails with a message instead of returning an
        // unmet value.
        Assert.True(done(value), "The condition was not reached within 10 s.");
        return value;
    }

    /// <summary>
    /// Rule IsUser: the identity is one of the comma-separated identities in the actor's value.
    /// </summary>
    private sealed class IsUserRule : IWorkflowRuleProvider
    {
        /// <summary>
        /// Splits on commas with trimming, so alice, bob yields alice and bob and each is compared
        /// whole.
        /// </summary>
        private static IEnumerable<string> Users(string parameter) => parameter.Split(',', StringSplitOptions.TrimEntries);

        /// <summary>
        /// The rule name listed here matches the Rule attribute of the Expense actors.
        /// </summary>
        public List<string> GetRules(string schemeCode, NamesSearchType namesSearchType) => new() { "IsUser" };
        public bool Check(ProcessInstance pi, WorkflowRuntime rt, string identityId, string rule, string parameter) => Users(parameter).Contains(identityId);
        /// <summary>
        /// The async forms wrap the synchronous ones, as the rule does no I/O.
        /// </summary>
        public Task<bool> CheckAsync(ProcessInstance pi, WorkflowRuntime rt, string identityId, string rule, string parameter, CancellationToken token) =>
            Task.FromResult(Check(pi, rt, identityId, rule, parameter));
        public IEnumerable<string> GetIdentities(ProcessInstance pi, WorkflowRuntime rt, string rule, string parameter) => Users(parameter);
        public Task<IEnumerable<string>> GetIdentitiesAsync(ProcessInstance pi, WorkflowRuntime rt, string rule, string parameter, CancellationToken token) =>
            Task.FromResult(Users(parameter));
        public bool IsCheckAsync(string ruleName, string schemeCode) => false;
        public bool IsGetIdentitiesAsync(string ruleName, string schemeCode) => false;
    }
}
