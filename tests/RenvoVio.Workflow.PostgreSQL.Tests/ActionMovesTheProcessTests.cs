/*
 * Runs a scheme whose code actions redirect the process, then checks where it lands and which
 * actions ran. Creating the instance runs Draft, whose first action moves it at once to Review, so
 * Draft's second action and its auto transition are skipped. Review's first action asks for the
 * Archived state once the activity ends, so Review's own Mark still runs. The process then goes to
 * Filed, the set-state activity of Archived, instead of following ReviewApproved. The persisted
 * Marks parameter records which Mark actions ran.
 */
using System;
using System.Threading.Tasks;
using System.Xml.Linq;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Runtime;
using Xunit;

namespace RenvoVio.Workflow.PostgreSQL.Tests;

/// <summary>
/// Code actions of a running scheme that move the process elsewhere: right after the action (the
/// activity's later actions are skipped) or once the activity has run, to an activity or to the
/// set-state activity of a state; the activity's own auto transitions are not taken.
/// </summary>
public class ActionMovesTheProcessTests : IClassFixture<PostgresFixture>
{
    /// <summary>
    /// Each Mark action appends its ActionParameter to Marks, so the final value shows which
    /// activities got past their first action. Both auto transitions lead to Approved, so landing
    /// there would mean a redirect was ignored.
    /// </summary>
    private const string Scheme = """
        <Process Name="Moves">
          <Parameters><Parameter Name="Marks" Type="String" Purpose="Persistence" /></Parameters>
          <Activities>
            <Activity Name="Draft" State="Draft" IsInitial="true">
              <Implementation>
                <ActionRef Order="1" NameRef="ToReviewNow" />
                <ActionRef Order="2" NameRef="Mark"><ActionParameter>draft;</ActionParameter></ActionRef>
              </Implementation>
            </Activity>
            <Activity Name="Review" State="Review">
              <Implementation>
                <ActionRef Order="1" NameRef="ToArchivedAfter" />
                <ActionRef Order="2" NameRef="Mark"><ActionParameter>review;</ActionParameter></ActionRef>
              </Implementation>
            </Activity>
            <Activity Name="Approved" State="Approved" IsFinal="true" />
            <Activity Name="Filed" State="Archived" IsFinal="true" IsForSetState="true" />
          </Activities>
          <Transitions>
            <Transition Name="DraftApproved" From="Draft" To="Approved" Classifier="Direct">
              <Triggers><Trigger Type="Auto" /></Triggers><Conditions><Condition Type="Always" /></Conditions>
            </Transition>
            <Transition Name="ReviewApproved" From="Review" To="Approved" Classifier="Direct">
              <Triggers><Trigger Type="Auto" /></Triggers><Conditions><Condition Type="Always" /></Conditions>
            </Transition>
          </Transitions>
          <CodeActions>
            <CodeAction Name="ToReviewNow" Type="Action"><ActionCode><![CDATA[processInstance.SetActivityAfterActionExecution("Review");]]></ActionCode></CodeAction>
            <CodeAction Name="ToArchivedAfter" Type="Action"><ActionCode><![CDATA[processInstance.SetStateAfterActivityExecution("Archived");]]></ActionCode></CodeAction>
            <CodeAction Name="Mark" Type="Action"><ActionCode><![CDATA[processInstance.SetParameter("Marks", processInstance.GetParameter<string>("Marks") + parameter, ParameterPurpose.Persistence);]]></ActionCode></CodeAction>
          </CodeActions>
        </Process>
        """;

    private readonly PostgresFixture _fixture;

    public ActionMovesTheProcessTests(PostgresFixture fixture) => _fixture = fixture;

    [Fact]
    public async Task ActionsMoveTheProcessRightAfterThemselvesOrAfterTheirActivity()
    {
        var provider = _fixture.CreateProvider();
        // The scheme is stored under the code Moves before the runtime starts, and the instance
        // below is created from that code.
        await provider.SaveSchemeAsync("Moves", false, null, Scheme, null, null);
        // The same provider is set as the persistence provider and is also passed twice to the
        // builder.
        var runtime = new WorkflowRuntime(Guid.NewGuid()).WithPersistenceProvider(provider)
            .WithBuilder(new WorkflowBuilder<XElement>(provider, new XmlWorkflowParser(), provider));
        await runtime.StartAsync();
        try
        {
            var processId = Guid.NewGuid();
            // Creating the instance runs the whole chain Draft, Review, Filed before returning, so
            // the assertions below see the end state.
            await runtime.CreateInstanceAsync("Moves", processId);

            var instance = await runtime.GetProcessInstanceAndFillProcessParametersAsync(processId);
            // Landing in Filed rather than Approved shows that both auto transitions were passed
            // over.
            Assert.Equal(("Filed", "Archived"), (instance.CurrentActivityName, instance.CurrentState));
            // Only the review mark is present, because Draft's Mark came after the immediate move
            // and never ran.
            Assert.Equal("review;", instance.GetParameter<string>("Marks"));
        }
        finally
        {
            // Shutting down in finally stops the runtime even when an assertion fails.
            await runtime.ShutdownAsync(-1);
        }
    }
}
