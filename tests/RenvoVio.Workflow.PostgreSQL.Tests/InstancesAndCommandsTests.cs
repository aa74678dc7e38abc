/*
 * Runs one expense scheme through a workflow runtime backed by the PostgreSQL fixture's schema.
 * InitializeAsync saves the scheme under Code and starts a runtime with the XML builder and the
 * nested IsUserRule, and DisposeAsync shuts it down, so each test has its own started runtime over
 * the class-wide schema. Tests create instances through CreateAsync with a persisted Amount, move
 * them with ExecuteAsync and read them back through the StateAsync, CommandNamesAsync and
 * SubprocessesAsync helpers. Subprocess changes caused by the fork are polled with WaitForAsync
 * rather than read once.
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
using RenvoVio.Workflow.Core.Subprocess;
using Xunit;

namespace RenvoVio.Workflow.PostgreSQL.Tests;

/// <summary>
/// Instances and commands through the runtime on the PostgreSQL provider: one expense scheme with an
/// author and a manager, a submit that branches on the amount, a fork into a check subprocess that a
/// manager's command merges back, and a final approval.
/// </summary>
public class InstancesAndCommandsTests : IClassFixture<PostgresFixture>, IAsyncLifetime
{
    /// <summary>
    /// Serves as the stored scheme's code, as the Process Name inside Scheme and as the only scheme
    /// the rule provider is registered for.
    /// </summary>
    private const string Code = "Expense";

    /// <summary>
    /// Submit has two transitions out of Draft: SubmitLarge, when Amount &gt; 1000, and SubmitSmall
    /// otherwise, so 5000 goes to Review and 250 goes to Approved. Review's auto StartCheck forks
    /// into Check, and the Manager's Verify forks back from Check to Review. Always and Expression
    /// are consts, so they already hold their values even though they are declared below this
    /// static initializer.
    /// </summary>
    private static readonly string Scheme = $"""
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
            {Move("SubmitLarge", "Draft", "Review", "Author", "Submit", Expression)}
            {Move("SubmitSmall", "Draft", "Approved", "Author", "Submit", "<Condition Type=\"Otherwise\" />")}
            {Move("StartCheck", "Review", "Check", null, null, Always, fork: true)}
            {Move("Verify", "Check", "Review", "Manager", "Verify", Always, fork: true)}
            {Move("Approve", "Review", "Approved", "Manager", "Approve", Always)}
          </Transitions>
        </Process>
        """;

    private const string Always = "<Condition Type=\"Always\" />";
    private const string Expression = "<Condition Type=\"Expression\"><Expression>@Amount &gt; 1000</Expression></Condition>";

    /// <summary>
    /// A null actor leaves out the Restrictions element, and a null command gives an Auto trigger
    /// instead of a Command trigger. IsFork takes bool.ToString(), so it is written as "True" or
    /// "False".
    /// </summary>
    private static string Move(string name, string from, string to, string actor, string command, string condition, bool fork = false) =>
        $"<Transition Name=\"{name}\" From=\"{from}\" To=\"{to}\" Classifier=\"Direct\" IsFork=\"{fork}\">" +
        (actor == null ? "" : $"<Restrictions><Restriction Type=\"Allow\" NameRef=\"{actor}\" /></Restrictions>") +
        (command == null ? "<Triggers><Trigger Type=\"Auto\" /></Triggers>" : $"<Triggers><Trigger Type=\"Command\" NameRef=\"{command}\" /></Triggers>") +
        $"<Conditions>{condition}</Conditions></Transition>";

    private readonly PostgresFixture _fixture;
    /// <summary>
    /// Assigned in InitializeAsync. xUnit builds a new class instance for each test, so every test
    /// gets a fresh runtime.
    /// </summary>
    private WorkflowRuntime _runtime;

    public InstancesAndCommandsTests(PostgresFixture fixture) => _fixture = fixture;

    public async Task InitializeAsync()
    {
        var provider = _fixture.CreateProvider();
        // The scheme is stored before the runtime exists, so the builder can load it by Code when
        // an instance is created.
        await provider.SaveSchemeAsync(Code, false, null, Scheme, null, null);
        _runtime = new WorkflowRuntime(Guid.NewGuid()).WithPersistenceProvider(provider)
            .WithBuilder(new WorkflowBuilder<XElement>(provider, new XmlWorkflowParser(), provider))
            .WithRuleProvider(new IsUserRule(), new List<string> { Code });
        await _runtime.StartAsync();
    }

    public Task DisposeAsync() => _runtime.ShutdownAsync(-1);

    private async Task<Guid> CreateAsync(decimal amount)
    {
        var processId = Guid.NewGuid();
        // The instance is created as alice, the identity bound to the Author actor.
        var parameters = new CreateInstanceParams(Code, processId) { IdentityId = "alice" };
        // Amount is the value that SubmitLarge's expression tests to choose the branch.
        parameters.AddPersistentParameter("Amount", amount);
        await _runtime.CreateInstanceAsync(parameters);
        return processId;
    }

    private async Task<CommandExecutionResult> ExecuteAsync(Guid processId, string identity, string command)
    {
        var commands = await _runtime.GetAvailableCommandsAsync(processId, identity);
        // Single throws unless the identity is offered exactly one command with that name, so a
        // hidden command fails the test here. checkRestrictions makes the runtime check the actor
        // again on execution.
        return await _runtime.ExecuteCommandAsync(commands.Single(c => c.CommandName == command), identity, checkRestrictions: true);
    }

    /// <summary>
    /// Returns the current activity name together with the name of the process status, for example
    /// ("Draft", "Idled").
    /// </summary>
    private async Task<(string Activity, string Status)> StateAsync(Guid processId) =>
        (await _runtime.GetCurrentActivityNameAsync(processId), (await _runtime.GetProcessStatusAsync(processId)).Name);

    private async Task<List<string>> CommandNamesAsync(Guid processId, string identity) =>
        (await _runtime.GetAvailableCommandsAsync(processId, identity)).Select(c => c.CommandName).OrderBy(n => n).ToList();

    /// <summary>
    /// Only the direct children of the instance tree, which are the subprocesses started by forks.
    /// </summary>
    private async Task<IReadOnlyList<ProcessInstancesTree>> SubprocessesAsync(Guid processId) =>
        (await _runtime.GetProcessInstancesTreeAsync(processId)).Children;

    [Fact]
    public async Task CreatedInstanceStandsIdleInTheInitialActivityWithItsParameters()
    {
        var processId = await CreateAsync(250m);

        // Nothing has executed yet, so the history is empty and the instance waits in Draft.
        Assert.Equal(("Draft", "Idled"), await StateAsync(processId));
        var instance = await _runtime.GetProcessInstanceAndFillProcessParametersAsync(processId);
        Assert.Equal(250m, instance.GetParameter<decimal>("Amount"));
        Assert.Empty(await _runtime.GetProcessHistoryAsync(processId));
    }

    [Fact]
    public async Task CommandsAreAvailableOnlyToTheIdentitiesOfTheirActor()
    {
        var processId = await CreateAsync(250m);

        // alice, as Author, sees Submit. bob is the Manager but Draft has no Manager command, and
        // carol matches no actor at all.
        Assert.Equal(new[] { "Submit" }, await CommandNamesAsync(processId, "alice"));
        Assert.Empty(await CommandNamesAsync(processId, "bob"));
        Assert.Empty(await CommandNamesAsync(processId, "carol"));
    }

    /// <summary>
    /// 250 is not &gt; 1000, so it takes SubmitSmall into the final Approved and the instance is
    /// Finalized. 5000 takes SubmitLarge into Review, where the instance is Idled.
    /// </summary>
    [Theory]
    [InlineData(250, "Approved", "Finalized")]
    [InlineData(5000, "Review", "Idled")]
    public async Task CommandTakesTheBranchTheParameterSelectsAndWritesHistory(int amount, string expected, string status)
    {
        var processId = await CreateAsync(amount);

        var result = await ExecuteAsync(processId, "alice", "Submit");

        Assert.True(result.WasExecuted, result.Message);
        Assert.Equal((expected, status), await StateAsync(processId));
        var history = await _runtime.GetProcessHistoryAsync(processId);
        // Only the first entry is checked. The test expects it to be the Submit step from Draft,
        // run by alice.
        var first = history.First();
        Assert.Equal(("Draft", expected, "Submit", "alice"), (first.FromActivityName, first.ToActivityName, first.TriggerName, first.ExecutorIdentityId));
    }

    [Fact]
    public async Task CommandTheIdentityMayNotExecuteIsRefused()
    {
        var processId = await CreateAsync(250m);
        // These commands are built by hand rather than taken from GetAvailableCommandsAsync, so
        // the runtime's own checks must refuse them: Submit is refused because bob is not the
        // Author, and Approve because its transition leaves Review, not Draft.
        var submit = new WorkflowCommand { ProcessId = processId, CommandName = "Submit", ValidForActivityName = "Draft" };
        var approve = new WorkflowCommand { ProcessId = processId, CommandName = "Approve" };

        var byManager = await _runtime.ExecuteCommandAsync(submit, "bob", checkRestrictions: true);
        var outOfState = await _runtime.ExecuteCommandAsync(approve, "bob", checkRestrictions: true);

        Assert.False(byManager.WasExecuted);
        // The refusal messages are expected to quote the refused identity and the current
        // activity.
        Assert.Contains("'bob'", byManager.Message);
        Assert.False(outOfState.WasExecuted);
        Assert.Contains("'Draft'", outOfState.Message);
        Assert.Equal(("Draft", "Idled"), await StateAsync(processId));
        Assert.Empty(await _runtime.GetProcessHistoryAsync(processId));
    }

    [Fact]
    public async Task ForkStartsASubprocessInTheTreeThatMergesBack()
    {
        var processId = await CreateAsync(5000m);
        await ExecuteAsync(processId, "alice", "Submit");

        // Submitting 5000 moves the instance to Review, whose auto StartCheck fork should start
        // exactly one child subprocess in Check.
        var subprocess = Assert.Single(await WaitForAsync(() => SubprocessesAsync(processId), s => s.Count == 1));
        Assert.Equal("StartCheck", subprocess.StartingTransitionName);
        Assert.Equal("Check", await _runtime.GetCurrentActivityNameAsync(subprocess.Id));
        // Both commands are listed through the parent's id: Approve from the parent in Review and
        // Verify from the subprocess in Check. CommandNamesAsync sorts them by name.
        Assert.Equal(new[] { "Approve", "Verify" }, await CommandNamesAsync(processId, "bob"));

        // Verify is executed through the parent's id; its fork transition goes from Check back to
        // Review, where the subprocess merges.
        var verify = await ExecuteAsync(processId, "bob", "Verify");

        Assert.True(verify.WasExecuted, verify.Message);
        // First wait for the child to leave the tree, then for the parent to stop Running, before
        // reading its state.
        await WaitForAsync(() => SubprocessesAsync(processId), s => s.Count == 0);
        await WaitForAsync(() => StateAsync(processId), s => s.Status != "Running");
        // Once the subprocess has merged back it no longer exists as a process.
        Assert.False(await _runtime.IsProcessExistsAsync(subprocess.Id));
        Assert.Equal(("Review", "Idled"), await StateAsync(processId));

        Assert.True((await ExecuteAsync(processId, "bob", "Approve")).WasExecuted);
        Assert.Equal(("Approved", "Finalized"), await StateAsync(processId));
    }

    [Fact]
    public async Task DeletingAnInstanceRemovesItAndItsSubprocesses()
    {
        var processId = await CreateAsync(5000m);
        // A second instance shows that the delete reaches only the target and its subprocess.
        var other = await CreateAsync(5000m);
        await ExecuteAsync(processId, "alice", "Submit");
        var subprocess = Assert.Single(await WaitForAsync(() => SubprocessesAsync(processId), s => s.Count == 1));

        await _runtime.DeleteInstanceAsync(processId);

        Assert.False(await _runtime.IsProcessExistsAsync(processId));
        Assert.False(await _runtime.IsProcessExistsAsync(subprocess.Id));
        Assert.True(await _runtime.IsProcessExistsAsync(other));
    }

    /// <summary>
    /// Reads once, then re-reads every 100 ms until done holds or 10 s have passed, and asserts on
    /// the last value. For example, if the third read satisfies done, it returns after about 200
    /// ms.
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

        Assert.True(done(value), "The condition was not reached within 10 s.");
        return value;
    }

    /// <summary>
    /// Rule IsUser: the identity is one of the comma-separated identities in the actor's value.
    /// </summary>
    private sealed class IsUserRule : IWorkflowRuleProvider
    {
        /// <summary>
        /// Splits an actor's Value on commas and trims each entry, so "alice, bob" gives "alice"
        /// and "bob".
        /// </summary>
        private static IEnumerable<string> Users(string parameter) => parameter.Split(',', StringSplitOptions.TrimEntries);

        /// <summary>
        /// IsUser is the only rule this provider offers.
        /// </summary>
        public List<string> GetRules(string schemeCode, NamesSearchType namesSearchType) => new() { "IsUser" };
        /// <summary>
        /// The rule name is ignored; only the actor's Value decides the match.
        /// </summary>
        public bool Check(ProcessInstance pi, WorkflowRuntime rt, string identityId, string rule, string parameter) => Users(parameter).Contains(identityId);
        public Task<bool> CheckAsync(ProcessInstance pi, WorkflowRuntime rt, string identityId, string rule, string parameter, CancellationToken token) =>
            Task.FromResult(Check(pi, rt, identityId, rule, parameter));
        public IEnumerable<string> GetIdentities(ProcessInstance pi, WorkflowRuntime rt, string rule, string parameter) => Users(parameter);
        public Task<IEnumerable<string>> GetIdentitiesAsync(ProcessInstance pi, WorkflowRuntime rt, string rule, string parameter, CancellationToken token) =>
            Task.FromResult(Users(parameter));
        /// <summary>
        /// Both checks report false, marking IsUser as synchronous for checks and for identity
        /// lookup.
        /// </summary>
        public bool IsCheckAsync(string ruleName, string schemeCode) => false;
        public bool IsGetIdentitiesAsync(string ruleName, string schemeCode) => false;
    }
}
