/*
 * Runs two scenarios, each on its own started runtime that uses a fresh PostgreSQL provider and
 * the InRoleRule rule provider. The first saves the inlinable Approval scheme, then saves a host
 * that inlines it twice with the inlined codes the builder reports. It checks the built scheme and
 * drives an instance through both copies. The second saves Shift and checks which users the
 * transition's Allow and Restrict rules leave. RunAsync builds and starts the runtime before the
 * test delegate and shuts it down afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Runtime;
using Xunit;

namespace RenvoVio.Workflow.PostgreSQL.Tests;

/// <summary>
/// One scheme inlined at two points of a host, and the actors listed for a transition with
/// restrict rules joined by And, on a started runtime with the PostgreSQL provider. The rule
/// InRole lists the users of the role given as the actor's value.
/// </summary>
public class InlineTwiceAndRestrictionsTests : IClassFixture<PostgresFixture>
{
    /// <summary>
    /// Role membership read by InRoleRule, keyed by the actor's Value. Worked case: bob is in both
    /// Interns and Trainees, alice only in Interns and carol only in Trainees.
    /// </summary>
    private static readonly Dictionary<string, string[]> Roles = new()
    {
        ["Staff"] = new[] { "alice", "bob", "carol" },
        ["Interns"] = new[] { "alice", "bob" },
        ["Trainees"] = new[] { "bob", "carol" },
    };

    /// <summary>
    /// The inlinable scheme: one command-triggered transition from Review to Approved, allowed for
    /// the Manager actor, who is any Staff member.
    /// </summary>
    private const string Approval = """
        <Process Name="Approval" CanBeInlined="true">
          <Actors><Actor Name="Manager" Rule="InRole" Value="Staff" /></Actors>
          <Commands><Command Name="Approve" /></Commands>
          <Activities>
            <Activity Name="Review" State="Review" IsInitial="true" />
            <Activity Name="Approved" State="Approved" IsFinal="true" />
          </Activities>
          <Transitions>
            <Transition Name="Approve" From="Review" To="Approved" Classifier="Direct">
              <Restrictions><Restriction Type="Allow" NameRef="Manager" /></Restrictions>
              <Triggers><Trigger Type="Command" NameRef="Approve" /></Triggers>
              <Conditions><Condition Type="Always" /></Conditions>
            </Transition>
          </Transitions>
        </Process>
        """;

    /// <summary>
    /// Host with two inline points of the same scheme joined by Auto transitions: Draft moves on to
    /// First by itself, and leaving First leads automatically into Second.
    /// </summary>
    private const string Twice = """
        <Process Name="Twice">
          <Activities>
            <Activity Name="Draft" State="Draft" IsInitial="true" />
            <Inline Name="First" SchemeCode="Approval" />
            <Inline Name="Second" SchemeCode="Approval" />
          </Activities>
          <Transitions>
            <Transition Name="ToFirst" From="Draft" To="First" Classifier="Direct">
              <Triggers><Trigger Type="Auto" /></Triggers><Conditions><Condition Type="Always" /></Conditions>
            </Transition>
            <Transition Name="ToSecond" From="First" To="Second" Classifier="Direct">
              <Triggers><Trigger Type="Auto" /></Triggers><Conditions><Condition Type="Always" /></Conditions>
            </Transition>
          </Transitions>
        </Process>
        """;

    /// <summary>
    /// Sign is allowed for Staff and restricted for Interns and Trainees, joined by And. Traced
    /// through Roles, Staff {alice, bob, carol} loses only bob, the one user in both restricted
    /// roles, leaving alice and carol.
    /// </summary>
    private const string Shift = """
        <Process Name="Shift">
          <Actors>
            <Actor Name="Staff" Rule="InRole" Value="Staff" />
            <Actor Name="Interns" Rule="InRole" Value="Interns" />
            <Actor Name="Trainees" Rule="InRole" Value="Trainees" />
          </Actors>
          <Commands><Command Name="Sign" /></Commands>
          <Activities>
            <Activity Name="Open" State="Open" IsInitial="true" />
            <Activity Name="Signed" State="Signed" IsFinal="true" />
          </Activities>
          <Transitions>
            <Transition Name="Sign" From="Open" To="Signed" Classifier="Direct" RestrictConcatenationType="And">
              <Restrictions>
                <Restriction Type="Allow" NameRef="Staff" />
                <Restriction Type="Restrict" NameRef="Interns" />
                <Restriction Type="Restrict" NameRef="Trainees" />
              </Restrictions>
              <Triggers><Trigger Type="Command" NameRef="Sign" /></Triggers>
              <Conditions><Condition Type="Always" /></Conditions>
            </Transition>
          </Transitions>
        </Process>
        """;

    private readonly PostgresFixture _fixture;

    public InlineTwiceAndRestrictionsTests(PostgresFixture fixture) => _fixture = fixture;

    /// <summary>
    /// Each call builds its own provider, builder and runtime, so the two tests share no runtime
    /// state; the provider is passed to the builder in both of its provider slots.
    /// </summary>
    private async Task RunAsync(Func<WorkflowRuntime, WorkflowBuilder<XElement>, PostgreSQLProvider, Task> test)
    {
        var provider = _fixture.CreateProvider();
        var builder = new WorkflowBuilder<XElement>(provider, new XmlWorkflowParser(), provider);
        var runtime = new WorkflowRuntime(Guid.NewGuid()).WithPersistenceProvider(provider).WithBuilder(builder)
            .WithRuleProvider(new InRoleRule());
        await runtime.StartAsync();
        try
        {
            await test(runtime, builder, provider);
        }
        finally
        {
            // Runs in finally so the runtime stops even when the test delegate throws.
            await runtime.ShutdownAsync(-1);
        }
    }

    /// <summary>
    /// Assert.Single requires exactly one available command for the identity. The command then runs
    /// with restrictions checked, and the result reports whether it was executed.
    /// </summary>
    private static async Task<bool> ExecuteAsync(WorkflowRuntime runtime, Guid processId, string identity)
    {
        var command = Assert.Single(await runtime.GetAvailableCommandsAsync(processId, identity));
        return (await runtime.ExecuteCommandAsync(command, identity, checkRestrictions: true)).WasExecuted;
    }

    [Fact]
    public async Task ASchemeInlinedAtTwoPointsBuildsAndRunsThroughBoth()
    {
        await RunAsync(async (runtime, builder, provider) =>
        {
            // Approval is saved first with the inlinable flag set, because the host's inline
            // points refer to its code; the host is then saved with the inlined codes the builder
            // reports for it.
            await provider.SaveSchemeAsync("Approval", true, null, Approval, null, null);
            var host = builder.Parse(Twice);
            var (inlined, _, _) = await builder.GetInlineSchemesAsync(host);
            await provider.SaveSchemeAsync("Twice", false, inlined, Twice, null, null);

            var pd = await builder.GetProcessSchemeAsync("Twice");

            // Both inline points contribute one shared actor, whose name is prefixed with the
            // inlined scheme's code, and every restricted transition must point at that same actor
            // object.
            Assert.Equal(new[] { "Approval_Manager" }, pd.Actors.Where(a => !a.IsPredefined).Select(a => a.Name));
            Assert.All(pd.Transitions.Where(t => t.Restrictions.Any()), t => Assert.Same(pd.FindActor("Approval_Manager"), t.Restrictions.Single().Actor));
            var processId = Guid.NewGuid();
            await runtime.CreateInstanceAsync("Twice", processId);
            // alice is in Staff. Her approval finishes the first copy, the Auto transition enters
            // the second copy, and the current activity name joins inline name, scheme code and
            // activity name with underscores.
            Assert.True(await ExecuteAsync(runtime, processId, "alice"));
            Assert.Equal("Second_Approval_Review", await runtime.GetCurrentActivityNameAsync(processId));
            Assert.True(await ExecuteAsync(runtime, processId, "alice"));
            Assert.Equal("Second_Approval_Approved", await runtime.GetCurrentActivityNameAsync(processId));
        });
    }

    [Fact]
    public async Task RestrictRulesJoinedByAndRemoveOnlyTheUsersMatchedByAll()
    {
        await RunAsync(async (runtime, _, provider) =>
        {
            await provider.SaveSchemeAsync("Shift", false, null, Shift, null, null);
            var processId = Guid.NewGuid();
            await runtime.CreateInstanceAsync("Shift", processId);

            // Only alice and carol remain after the restrictions, as traced at Shift.
            Assert.Equal(new[] { "alice", "carol" }, (await runtime.GetAllActorsForDirectCommandTransitionsAsync(processId)).OrderBy(a => a));
            // bob is removed by both restrict rules, so no command is offered to him.
            Assert.Empty(await runtime.GetAvailableCommandsAsync(processId, "bob"));
            Assert.True(await ExecuteAsync(runtime, processId, "carol"));
        });
    }

    /// <summary>
    /// Resolves rule InRole for any scheme code. Check and GetIdentities look up the actor's Value
    /// in Roles, so a Value missing from Roles throws KeyNotFoundException from the dictionary
    /// indexer. The async methods wrap the synchronous results, and both IsCheckAsync and
    /// IsGetIdentitiesAsync answer false.
    /// </summary>
    private sealed class InRoleRule : IWorkflowRuleProvider
    {
        public List<string> GetRules(string schemeCode, NamesSearchType namesSearchType) => new() { "InRole" };
        public bool Check(ProcessInstance pi, WorkflowRuntime rt, string identityId, string rule, string parameter) =>
            Roles[parameter].Contains(identityId);
        public Task<bool> CheckAsync(ProcessInstance pi, WorkflowRuntime rt, string identityId, string rule, string parameter, CancellationToken token) =>
            Task.FromResult(Check(pi, rt, identityId, rule, parameter));
        public IEnumerable<string> GetIdentities(ProcessInstance pi, WorkflowRuntime rt, string rule, string parameter) => Roles[parameter];
        public Task<IEnumerable<string>> GetIdentitiesAsync(ProcessInstance pi, WorkflowRuntime rt, string rule, string parameter, CancellationToken token) =>
            Task.FromResult(GetIdentities(pi, rt, rule, parameter));
        public bool IsCheckAsync(string ruleName, string schemeCode) => false;
        public bool IsGetIdentitiesAsync(string ruleName, string schemeCode) => false;
    }
}
