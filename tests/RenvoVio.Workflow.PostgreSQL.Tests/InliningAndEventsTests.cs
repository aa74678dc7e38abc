/*
 * Tests scheme inlining and the runtime's process events against one runtime per test, created and
 * started in InitializeAsync and shut down in DisposeAsync. The string helpers compose scheme XML
 * from transitions, and SaveAndGetAsync stores a scheme with the inlined codes the builder finds
 * before rebuilding it. Event handlers append text entries to a shared queue, and Drain takes the
 * entries of one process in the order they were raised. Some tests only merge a template into a
 * parsed host with SchemeInlineUtils. Others save through the builder and expect a refusal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Model.Builder;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Runtime;
using Xunit;

namespace RenvoVio.Workflow.PostgreSQL.Tests;

/// <summary>
/// Scheme inlining (an inline activity expanded by the builder's InlineActivitiesStep, and a template
/// merged into a host scheme by SchemeInlineUtils) and the activity- and status-changed events of the
/// runtime, on the PostgreSQL provider.
/// </summary>
public class InliningAndEventsTests : IClassFixture<PostgresFixture>, IAsyncLifetime
{
    /// <summary>
    /// Condition block shared by every generated transition, so no transition is held back by a
    /// condition.
    /// </summary>
    private const string Always = "<Conditions><Condition Type=\"Always\" /></Conditions>";

    /// <summary>
    /// A null actor leaves out the Restrictions block; a null command makes the trigger Auto, so
    /// the transition fires by itself once its From activity is reached.
    /// </summary>
    private static string Move(string name, string from, string to, string actor, string command) =>
        $"<Transition Name=\"{name}\" From=\"{from}\" To=\"{to}\" Classifier=\"Direct\">" +
        (actor == null ? "" : $"<Restrictions><Restriction Type=\"Allow\" NameRef=\"{actor}\" /></Restrictions>") +
        (command == null ? "<Triggers><Trigger Type=\"Auto\" /></Triggers>" : $"<Triggers><Trigger Type=\"Command\" NameRef=\"{command}\" /></Triggers>") +
        Always + "</Transition>";

    /// <summary>
    /// bool.ToString yields "True" or "False", so the value is lower-cased before it goes into the
    /// attribute.
    /// </summary>
    private static string Scheme(string name, string body, bool canBeInlined = false) =>
        $"<Process Name=\"{name}\" CanBeInlined=\"{canBeInlined.ToString().ToLowerInvariant()}\">{body}</Process>";

    /// <summary>
    /// Draft goes to Check by command Submit, Check goes on to Review automatically, and Review
    /// goes to the final Approved by command Approve; the first and third steps are allowed for the
    /// Anyone actor.
    /// </summary>
    private static readonly string Events = Scheme("Events",
        "<Actors><Actor Name=\"Anyone\" Rule=\"Anyone\" Value=\"\" /></Actors>" +
        "<Commands><Command Name=\"Submit\" /><Command Name=\"Approve\" /></Commands>" +
        "<Activities><Activity Name=\"Draft\" State=\"Draft\" IsInitial=\"true\" /><Activity Name=\"Check\" State=\"Check\" />" +
        "<Activity Name=\"Review\" State=\"Review\" /><Activity Name=\"Approved\" State=\"Approved\" IsFinal=\"true\" /></Activities>" +
        "<Transitions>" + Move("Submit", "Draft", "Check", "Anyone", "Submit") + Move("Pass", "Check", "Review", null, null) +
        Move("Approve", "Review", "Approved", "Anyone", "Approve") + "</Transitions>");

    /// <summary>
    /// Host named Order with only a Draft activity, optional extra activity XML and a persisted
    /// Comment parameter of the given type; it is used for direct template merges, where a
    /// parameter type different from the template's String triggers a conflict.
    /// </summary>
    private static string Host(string parameterType, string extraActivity = "") => Scheme("Order",
        $"<Parameters><Parameter Name=\"Comment\" Type=\"{parameterType}\" Purpose=\"Persistence\" /></Parameters>" +
        $"<Activities><Activity Name=\"Draft\" State=\"Draft\" IsInitial=\"true\" />{extraActivity}</Activities>");

    /// <summary>
    /// Host named Order whose Draft moves automatically to an inline activity Step of the given
    /// scheme code.
    /// </summary>
    private static string InliningHost(string inlinedCode) => Scheme("Order",
        "<Parameters><Parameter Name=\"Comment\" Type=\"String\" Purpose=\"Persistence\" /></Parameters>" +
        $"<Activities><Activity Name=\"Draft\" State=\"Draft\" IsInitial=\"true\" /><Inline Name=\"Step\" SchemeCode=\"{inlinedCode}\" /></Activities>" +
        "<Transitions>" + Move("ToStep", "Draft", "Step", null, null) + "</Transitions>");

    /// <summary>
    /// Inlinable scheme with Review to Approved by command Approve plus extraSteps unconnected
    /// activities Step1 to StepN; for 13 extra steps it has 15 activities.
    /// </summary>
    private static string Template(string name, int extraSteps = 0) => Scheme(name,
        "<Actors><Actor Name=\"Manager\" Rule=\"Anyone\" Value=\"\" /></Actors>" +
        "<Parameters><Parameter Name=\"Comment\" Type=\"String\" Purpose=\"Persistence\" /></Parameters>" +
        "<Commands><Command Name=\"Approve\" /></Commands>" +
        "<Activities><Activity Name=\"Review\" State=\"Review\" IsInitial=\"true\" /><Activity Name=\"Approved\" State=\"Approved\" IsFinal=\"true\" />" +
        string.Concat(Enumerable.Range(1, extraSteps).Select(i => $"<Activity Name=\"Step{i}\" State=\"Step{i}\" />")) + "</Activities>" +
        "<Transitions>" + Move("Approve", "Review", "Approved", "Manager", "Approve") + "</Transitions>", canBeInlined: true);

    private readonly PostgresFixture _fixture;
    /// <summary>
    /// Filled by the runtime's event handlers; a concurrent queue is used because the handlers
    /// write to it from runtime code.
    /// </summary>
    private readonly ConcurrentQueue<(Guid ProcessId, string Event)> _events = new();
    private PostgreSQLProvider _provider;
    private WorkflowBuilder<XElement> _builder;
    private WorkflowRuntime _runtime;

    public InliningAndEventsTests(PostgresFixture fixture) => _fixture = fixture;

    public async Task InitializeAsync()
    {
        _provider = _fixture.CreateProvider();
        // Events is saved through the provider before the builder and runtime are created.
        await _provider.SaveSchemeAsync("Events", false, null, Events, null, null);
        _builder = new WorkflowBuilder<XElement>(_provider, new XmlWorkflowParser(), _provider);
        _runtime = new WorkflowRuntime(Guid.NewGuid()).WithPersistenceProvider(_provider).WithBuilder(_builder)
            .WithRuleProvider(new AnyoneRule(), new List<string> { "Events", "Order" });
        // Activity entries read "previous>current", with "-" when there is no previous activity
        // and a trailing "..." when the transitional process was not completed, as in
        // "Draft>Check..." in the events test.
        _runtime.OnProcessActivityChangedAsync += (_, e, _) =>
            Record(e.ProcessId, $"{e.PreviousActivityName ?? "-"}>{e.CurrentActivityName}{(e.TransitionalProcessWasCompleted ? "" : "...")}");
        // Status entries read "old>new", for example "Idled>Running".
        _runtime.OnProcessStatusChangedAsync += (_, e, _) => Record(e.ProcessId, $"{e.OldStatus.Name}>{e.NewStatus.Name}");
        await _runtime.StartAsync();
    }

    public Task DisposeAsync() => _runtime.ShutdownAsync(-1);

    private Task Record(Guid processId, string text)
    {
        _events.Enqueue((processId, text));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Takes the entries of one process in enqueue order, then clears the whole queue, so entries
    /// of other processes are dropped too.
    /// </summary>
    private List<string> Drain(Guid processId)
    {
        var list = _events.Where(e => e.ProcessId == processId).Select(e => e.Event).ToList();
        _events.Clear();
        return list;
    }

    private async Task<CommandExecutionResult> ExecuteAsync(Guid processId, string command)
    {
        // AnyoneRule yields only the identity "anyone", and Single picks the named command,
        // throwing when it is absent or listed twice.
        var commands = await _runtime.GetAvailableCommandsAsync(processId, "anyone");
        return await _runtime.ExecuteCommandAsync(commands.Single(c => c.CommandName == command), "anyone", checkRestrictions: true);
    }

    /// <summary>
    /// Stores the scheme through the data layer with the inlined codes the builder finds in it (the
    /// licence's one scheme code leaves no room for a template and its host saved through the
    /// runtime), and returns it as built.
    /// </summary>
    private async Task<ProcessDefinition> SaveAndGetAsync(string code, string xml)
    {
        // A null error list means the inline schemes were resolved; otherwise the assertion
        // message shows the failing step and its errors.
        var pd = _builder.Parse(xml);
        var (inlined, errors, step) = await _builder.GetInlineSchemesAsync(pd);
        Assert.True(errors == null, $"{step}: {string.Join("; ", errors ?? new List<string>())}");
        await _provider.SaveSchemeAsync(code, pd.CanBeInlined, inlined, xml, null, null);
        return await _builder.GetProcessSchemeAsync(code);
    }

    [Fact]
    public async Task InlineActivityIsExpandedIntoTheHostAndIsRecordedAsInlined()
    {
        // The template must be stored before the host, because the host's inline activity is
        // resolved from the stored Approval scheme.
        await SaveAndGetAsync("Approval", Template("Approval"));

        await SaveAndGetAsync("Order", InliningHost("Approval"));

        // Saving Order with its inlined codes records it as related to Approval, and the
        // template's single parameter Comment is listed under Approval.
        Assert.Equal(new[] { "Order" }, await _builder.GetRelatedByInliningSchemeCodesAsync("Approval"));
        Assert.Equal("Comment", Assert.Single((await _builder.GetInlinedSchemeParametersAsync())["Approval"]).Name);
        var processId = Guid.NewGuid();
        await _runtime.CreateInstanceAsync(new CreateInstanceParams("Order", processId));
        // Draft's Auto transition carries the new instance straight into the inlined Review, named
        // inline name, scheme code and activity name joined by underscores.
        Assert.Equal("Step_Approval_Review", await _runtime.GetCurrentActivityNameAsync(processId));
        Assert.True((await ExecuteAsync(processId, "Approve")).WasExecuted);
        Assert.Equal(("Step_Approval_Approved", "Finalized"), (await _runtime.GetCurrentActivityNameAsync(processId), (await _runtime.GetProcessStatusAsync(processId)).Name));
    }

    [Fact]
    public async Task InliningASchemeThatCanNotBeInlinedIsRefused()
    {
        await _provider.SaveSchemeAsync("Plain", false, null, Scheme("Plain", "<Activities><Activity Name=\"A\" IsInitial=\"true\" /></Activities>"), null, null);

        // Plain is stored with the inlinable flag false, so saving a host that inlines it fails in
        // InlineActivitiesStep with one error and records no inlining relation.
        var (saved, errors, step) = await _builder.SaveProcessSchemeAsync("Order", _builder.Parse(InliningHost("Plain")));

        Assert.False(saved);
        Assert.Equal(("InlineActivitiesStep", "Scheme Plain of inline activity Step can not be inlined"), (step, Assert.Single(errors)));
        Assert.Empty(await _builder.GetRelatedByInliningSchemeCodesAsync("Plain"));
    }

    [Fact]
    public async Task InliningReportsIncompatibleParametersAndRenamesClashingActivities()
    {
        var template = await SaveAndGetAsync("Approval", Template("Approval"));

        // The host's Comment is Int32 while the template's is String, so the merge reports the
        // parameter clash and fails.
        var incompatible = SchemeInlineUtils.InlineTemplate(_builder.Parse(Host("Int32")), template);
        var clashing = _builder.Parse(Host("String", "<Activity Name=\"Review\" State=\"Own\" />"));
        var renamed = SchemeInlineUtils.InlineTemplate(clashing, template);

        Assert.False(incompatible.isSuccess);
        Assert.Equal("Incompatible parameter Comment in schemes Order and Approval", Assert.Single(incompatible.errors));
        Assert.True(renamed.isSuccess, string.Join("; ", renamed.errors));
        // InlineTemplate changes the parsed host itself: host activities keep their places,
        // template activities follow, and the template's Review, clashing with the host's own
        // Review, becomes Review_1, with its transition remapped to match.
        Assert.Equal(new[] { ("Draft", "Draft"), ("Review", "Own"), ("Review_1", "Review"), ("Approved", "Approved") },
            clashing.Activities.Select(a => (a.Name, a.State)));
        Assert.Equal(("Review_1", "Approved"), (clashing.Transitions.Single().From.Name, clashing.Transitions.Single().To.Name));
    }

    [Fact]
    public async Task InlinedActivitiesCountTowardsTheHostsLicenceLimit()
    {
        // Big has 15 activities and the host has Draft, so after the merge the host holds 16, the
        // number the refusal message must quote.
        var template = await SaveAndGetAsync("Big", Template("Big", extraSteps: 13));
        var host = _builder.Parse(Host("String"));
        Assert.True(SchemeInlineUtils.InlineTemplate(host, template).isSuccess);

        // The merge itself succeeds; only saving the merged host through the builder throws, its
        // type checked by name, and no inlining relation to Big is recorded.
        var refused = await Assert.ThrowsAnyAsync<Exception>(() => _builder.SaveProcessSchemeAsync("Order", host));

        Assert.Equal("LicenseException", refused.GetType().Name);
        Assert.Contains("'Order' has 16 activities", refused.Message);
        Assert.Empty(await _builder.GetRelatedByInliningSchemeCodesAsync("Big"));
    }

    [Fact]
    public async Task CreatingAnInstanceAndExecutingCommandsRaiseActivityAndStatusEventsInOrder()
    {
        var processId = Guid.NewGuid();

        await _runtime.CreateInstanceAsync(new CreateInstanceParams("Events", processId));
        var created = Drain(processId);
        Assert.True((await ExecuteAsync(processId, "Submit")).WasExecuted);
        var submitted = Drain(processId);
        Assert.True((await ExecuteAsync(processId, "Approve")).WasExecuted);
        var approved = Drain(processId);

        // Creation raises two status changes, then the entry into Draft, shown with "-" as the
        // previous activity.
        Assert.Equal(new[] { "Unknown>Initialized", "Initialized>Idled", "->Draft" }, created);
        // Submit's transitional process stops at Check (hence "..."), the status returns to Idled,
        // and the Auto transition Pass then moves on to Review.
        Assert.Equal(new[] { "Idled>Running", "Draft>Check...", "Running>Idled", "Check>Review" }, submitted);
        // Reaching the final activity sets status Finalized, and that status entry comes before
        // the activity entry.
        Assert.Equal(new[] { "Idled>Running", "Running>Finalized", "Review>Approved" }, approved);
    }

    /// <summary>
    /// Rule Anyone: every identity is allowed.
    /// </summary>
    private sealed class AnyoneRule : IWorkflowRuleProvider
    {
        public List<string> GetRules(string schemeCode, NamesSearchType namesSearchType) => new() { "Anyone" };
        public bool Check(ProcessInstance pi, WorkflowRuntime rt, string identityId, string rule, string parameter) => true;
        public Task<bool> CheckAsync(ProcessInstance pi, WorkflowRuntime rt, string identityId, string rule, string parameter, CancellationToken token) =>
            Task.FromResult(true);
        /// <summary>
        /// "anyone" is the only identity listed for any rule, which is why the tests execute
        /// commands as "anyone".
        /// </summary>
        public IEnumerable<string> GetIdentities(ProcessInstance pi, WorkflowRuntime rt, string rule, string parameter) => new[] { "anyone" };
        public Task<IEnumerable<string>> GetIdentitiesAsync(ProcessInstance pi, WorkflowRuntime rt, string rule, string parameter, CancellationToken token) =>
            Task.FromResult<IEnumerable<string>>(new[] { "anyone" });
        public bool IsCheckAsync(string ruleName, string schemeCode) => false;
        public bool IsGetIdentitiesAsync(string ruleName, string schemeCode) => false;
    }
}
