using System.Xml.Linq;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Model.Builder;
using Xunit;

namespace RenvoVio.Workflow.Core.Tests;

public class SchemeModelTests
{
    [Fact]
    public void FluentBuilderSchemeHoldsWhatItWasGiven()
    {
        var builder = ProcessDefinitionBuilder.Create("Document");
        builder.CreateActor("Manager", "CheckRole").Ref(out var manager);
        builder.CreateCommand("Approve").Ref(out var approve);
        builder.CreateActivity("Draft").State("Draft").EnableSetState().Initial();
        builder.CreateActivity("Approved").State("Approved").Final();
        builder.CreateActivity("Rejected").State("Rejected").Final();
        var pd = builder.ProcessDefinition;
        var draft = pd.FindActivity("Draft");

        builder.CreateTransition("Approve", draft, pd.FindActivity("Approved"))
            .TriggeredByCommand(approve).CreateRestriction(manager, RestrictionType.Allow);
        builder.CreateTransition("Reject", draft, pd.FindActivity("Rejected"))
            .Conditional().CreateExpression("@Amount > 100");

        Assert.Equal("Document", pd.Name);
        Assert.Equal(new[] { "Draft", "Approved", "Rejected" }, pd.Activities.Select(a => a.Name));
        Assert.True(draft.IsInitial);
        Assert.True(pd.FindActivity("Approved").IsFinal);
        Assert.Equal("Draft", pd.FindSetStateActivity("Draft").Name);
        Assert.Same(manager, pd.FindActor("Manager"));
        Assert.Equal("CheckRole", manager.Rule);
        Assert.Same(approve, pd.FindCommand("Approve"));

        var byCommand = pd.FindTransition("Approve");
        Assert.Equal(TriggerType.Command, byCommand.Trigger.Type);
        Assert.Same(approve, byCommand.Trigger.Command);
        Assert.Same(manager, Assert.Single(byCommand.Restrictions).Actor);
        var conditional = pd.FindTransition("Reject");
        Assert.Equal("@Amount > 100", Assert.Single(conditional.Conditions).Expression);
        Assert.True(conditional.IsConditionTransition);

        Assert.Throws<RenvoVio.Workflow.Core.Fault.ActivityNotFoundException>(() => pd.FindActivity("Missing"));
    }

    [Fact]
    public void SchemeEnumsAreWrittenUnderTheirOwnNames()
    {
        var builder = ProcessDefinitionBuilder.Create("Names");
        builder.CreateActivity("Start").Initial();
        builder.CreateParameter("Amount", typeof(int), ParameterPurpose.Persistence);
        builder.CreateParameter("Note", typeof(string));

        var xml = builder.ProcessDefinition.Serialize();
        var json = Newtonsoft.Json.JsonConvert.SerializeObject(builder.ProcessDefinition);

        Assert.Contains("\"ActivityType\":\"Ordinary\"", json);
        Assert.Contains("Purpose=\"Temporary\"", xml);
        Assert.DoesNotContain("Volatile", xml + json);
    }
}
