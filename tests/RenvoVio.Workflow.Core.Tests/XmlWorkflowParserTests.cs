/*
 * Checks that the XML parser turns one process scheme into a ProcessDefinition with every element
 * resolved, and that limits on scheme size are enforced. The round-trip test parses LoanScheme and
 * checks it with AssertLoan. It then parses the definition's own XML output and runs the same
 * checks on it. The limit test builds schemes in code from generated activities, at and just above
 * the runtime's maximum. Both tests share one static runtime, which every Parse call takes as its
 * first argument.
 */
using System.Xml.Linq;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Runtime;
using Xunit;

namespace RenvoVio.Workflow.Core.Tests;

public class XmlWorkflowParserTests
{
    /// <summary>
    /// The Note parameter declares no Purpose, and AssertLoan expects Temporary for it, so the
    /// scheme also exercises the parser's default. The expression is written with an escaped
    /// greater-than sign, which reaches the model as a plain "&gt;".
    /// </summary>
    private const string LoanScheme = """
        <Process Name="Loan">
          <Actors><Actor Name="Manager" Rule="CheckRole" Value="Manager" /></Actors>
          <Parameters>
            <Parameter Name="Amount" Type="Decimal" Purpose="Persistence" InitialValue="10" />
            <Parameter Name="Note" Type="String" />
          </Parameters>
          <Commands>
            <Command Name="Approve">
              <InputParameters><ParameterRef Name="Comment" NameRef="Note" IsRequired="true" /></InputParameters>
            </Command>
          </Commands>
          <Timers><Timer Name="Deadline" Type="Interval" Value="1d" NotOverrideIfExists="true" /></Timers>
          <Activities>
            <Activity Name="Draft" State="Draft" IsInitial="true" IsForSetState="true">
              <Implementation><ActionRef Order="1" NameRef="Notify"><ActionParameter>draft</ActionParameter></ActionRef></Implementation>
            </Activity>
            <Activity Name="Review" State="Review" />
            <Activity Name="Approved" State="Approved" IsFinal="true" />
            <Activity Name="Check" />
          </Activities>
          <Transitions>
            <Transition Name="Submit" From="Draft" To="Review" Classifier="Direct">
              <Triggers><Trigger Type="Auto" /></Triggers>
              <Conditions><Condition Type="Expression" ConditionInversion="true"><Expression>@Amount &gt; 1000</Expression></Condition></Conditions>
            </Transition>
            <Transition Name="Approve" From="Review" To="Approved" Classifier="Direct">
              <Restrictions><Restriction Type="Allow" NameRef="Manager" /></Restrictions>
              <Triggers><Trigger Type="Command" NameRef="Approve" /></Triggers>
              <Conditions><Condition Type="Action" NameRef="IsComplete" ResultOnPreExecution="false" /></Conditions>
            </Transition>
            <Transition Name="Expire" From="Review" To="Draft" Classifier="Reverse">
              <Triggers><Trigger Type="Timer" NameRef="Deadline" /></Triggers>
              <Conditions><Condition Type="Always" /></Conditions>
            </Transition>
            <Transition Name="StartCheck" From="Review" To="Check" IsFork="true" SubprocessStartupType="AnotherThread"
                        SubprocessStartupParameterCopyStrategy="CopySpecified" SubprocessSpecifiedParameters="Amount">
              <SubprocessName>Check</SubprocessName>
              <Triggers><Trigger Type="Auto" /></Triggers>
              <Conditions><Condition Type="Always" /></Conditions>
            </Transition>
          </Transitions>
          <CodeActions>
            <CodeAction Name="IsComplete" Type="Condition"><ActionCode><![CDATA[return true;]]></ActionCode></CodeAction>
          </CodeActions>
        </Process>
        """;

    /// <summary>
    /// A single runtime instance is shared by every test in the class; the parser needs it but the
    /// tests never start it.
    /// </summary>
    private static readonly WorkflowRuntime Runtime = new(Guid.NewGuid());

    [Fact]
    public void SchemeParsesAndSurvivesASerializationRoundTrip()
    {
        var parser = new XmlWorkflowParser();

        var pd = parser.Parse(Runtime, XElement.Parse(LoanScheme));
        AssertLoan(pd);

        // Parsing the serialized XML again means any field that SerializeToXElement drops or
        // renames fails AssertLoan on this second pass.
        var again = parser.Parse(Runtime, pd.SerializeToXElement());
        AssertLoan(again);
        // Equal serialized text shows that serializing, parsing and serializing again is stable,
        // not only that the checked fields survive.
        Assert.Equal(pd.Serialize(), again.Serialize());
    }

    [Fact]
    public void SchemeOverTheActivityLimitIsRefused()
    {
        // The limit is read from the runtime rather than written into the test, so the boundary
        // follows whatever GetLicenseRestrictions reports.
        var max = WorkflowRuntime.GetLicenseRestrictions().MaxNumberOfActivities;
        var parser = new XmlWorkflowParser();

        Assert.Equal(max, parser.Parse(Runtime, SchemeWithActivities(max)).Activities.Count);
        // One activity over the limit must be refused. The exception is matched by its type name
        // because the test does not reference that type.
        var ex = Assert.ThrowsAny<Exception>(() => parser.Parse(Runtime, SchemeWithActivities(max + 1)));
        Assert.Equal("LicenseException", ex.GetType().Name);
    }

    /// <summary>
    /// For a count of 3 this builds activities A0, A1 and A2, with IsInitial true only on A0. The
    /// scheme has no transitions.
    /// </summary>
    private static XElement SchemeWithActivities(int count) =>
        new("Process", new XAttribute("Name", "Big"),
            new XElement("Activities", Enumerable.Range(0, count).Select(i =>
                new XElement("Activity", new XAttribute("Name", "A" + i), new XAttribute("IsInitial", i == 0)))));

    private static void AssertLoan(ProcessDefinition pd)
    {
        Assert.Equal("Loan", pd.Name);
        var manager = pd.FindActor("Manager");
        Assert.Equal(("CheckRole", "Manager"), (manager.Rule, manager.Value));

        var amount = pd.Parameters.Single(p => p.Name == "Amount");
        Assert.Equal((typeof(decimal), ParameterPurpose.Persistence, "10"), (amount.Type, amount.Purpose, amount.InitialValue));
        var note = pd.Parameters.Single(p => p.Name == "Note");
        // Note has no Purpose attribute in the scheme, so Temporary here is the parser's default.
        Assert.Equal((typeof(string), ParameterPurpose.Temporary), (note.Type, note.Purpose));

        var approve = pd.FindCommand("Approve");
        var input = Assert.Single(approve.InputParameters);
        Assert.Equal(("Comment", true), (input.Name, input.IsRequired));
        // Assert.Same requires the command's input to point at the same ParameterDefinition
        // instance that NameRef names, not at an equal copy.
        Assert.Same(note, input.Parameter);

        var timer = Assert.Single(pd.Timers);
        Assert.Equal(("Deadline", TimerType.Interval, "1d", true), (timer.Name, timer.Type, timer.Value, timer.NotOverrideIfExists));

        // The order must follow the XML. Check has no State attribute and still parses as an
        // activity.
        Assert.Equal(new[] { "Draft", "Review", "Approved", "Check" }, pd.Activities.Select(a => a.Name));
        var draft = pd.FindActivity("Draft");
        Assert.True(draft.IsInitial && draft.IsForSetState && !draft.IsFinal);
        Assert.True(pd.FindActivity("Approved").IsFinal);
        var action = Assert.Single(draft.Implementation);
        Assert.Equal(("Notify", 1, "draft"), (action.ActionName, action.Order, action.ActionParameter));

        var submit = pd.FindTransition("Submit");
        Assert.Equal((TriggerType.Auto, TransitionClassifier.Direct), (submit.Trigger.Type, submit.Classifier));
        var expression = Assert.Single(submit.Conditions);
        // Here the escaped text from the scheme is compared as decoded XML.
        Assert.Equal((ConditionType.Expression, "@Amount > 1000", true), (expression.Type, expression.Expression, expression.ConditionInversion));

        var byCommand = pd.FindTransition("Approve");
        // The trigger's NameRef must resolve to the very command instance that FindCommand
        // returns.
        Assert.Same(approve, byCommand.Trigger.Command);
        var restriction = Assert.Single(byCommand.Restrictions);
        Assert.Equal(RestrictionType.Allow, restriction.Type);
        // The restriction's NameRef resolves to the same actor instance that FindActor returned
        // above.
        Assert.Same(manager, restriction.Actor);
        var byAction = Assert.Single(byCommand.Conditions);
        Assert.Equal((ConditionType.Action, "IsComplete", false), (byAction.Type, byAction.Action.ActionName, byAction.ResultOnPreExecution));

        var expire = pd.FindTransition("Expire");
        Assert.Equal(TransitionClassifier.Reverse, expire.Classifier);
        // The timer trigger shares the single timer instance declared under Timers.
        Assert.Same(timer, expire.Trigger.Timer);
        Assert.Equal(ConditionType.Always, Assert.Single(expire.Conditions).Type);

        var fork = pd.FindTransition("StartCheck");
        Assert.True(fork.IsFork);
        // Transitions that do not set IsFork default to false.
        Assert.False(pd.FindTransition("Submit").IsFork);
        Assert.Equal(("Check", SubprocessStartupType.AnotherThread, SubprocessStartupParameterCopyStrategy.CopySpecified, "Amount"),
            (fork.SubprocessName, fork.SubprocessStartupType, fork.SubprocessStartupParameterCopyStrategy, fork.SubprocessSpecifiedParameters));

        var code = Assert.Single(pd.CodeActions);
        // The CDATA section comes through as its raw text, without the CDATA markers.
        Assert.Equal(("IsComplete", CodeActionType.Condition, "return true;"), (code.Name, code.Type, code.ActionCode));
    }
}
