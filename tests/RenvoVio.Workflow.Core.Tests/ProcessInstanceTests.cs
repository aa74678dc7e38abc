/*
 * Sets, reads, removes and clones process-instance parameters. Names the scheme declares keep
 * their declared type. Other names become temporary parameters typed by their value. Dotted names
 * reach into class values or implicit JSON, and dotted writes and removals change the stored copy,
 * not the object handed in. CreateInstance gives every test the same Draft starting point.
 */
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Model.Builder;
using RenvoVio.Workflow.Core.Runtime;
using Xunit;

namespace RenvoVio.Workflow.Core.Tests;

public class ProcessInstanceTests
{
    /// <summary>
    /// A plain class used as a parameter value, so dotted paths have properties to reach.
    /// </summary>
    public class Order { public string Customer { get; set; } public int Amount { get; set; } }

    private static ProcessInstance CreateInstance()
    {
        var builder = ProcessDefinitionBuilder.Create("Document");
        builder.CreateActivity("Draft").State("Draft").EnableSetState().Initial();
        builder.CreateActivity("Approved").State("Approved").EnableSetState().Final();
        builder.CreateActivity("Archived").State("Archived").Final();
        builder.CreateParameter("Amount", typeof(long));
        var instance = ProcessInstance.Create(new WorkflowRuntime(Guid.NewGuid()), Guid.NewGuid(), Guid.NewGuid(),
            builder.ProcessDefinition);
        // Set by hand so the clone test has a known activity and state to compare after changing
        // each side.
        instance.CurrentActivityName = "Draft";
        instance.CurrentState = "Draft";
        return instance;
    }

    [Fact]
    public async Task TemporaryParameterIsSetReadAndRemoved()
    {
        var pi = CreateInstance();

        pi.SetParameter("Note", "first");
        // Note is not declared by the scheme, so it is stored as a temporary string, and the
        // second set replaces the first.
        pi.SetParameter("Note", "second");

        Assert.Equal((ParameterPurpose.Temporary, typeof(string)), (pi.GetParameter("Note").Purpose, pi.GetParameter("Note").Type));
        Assert.Equal("second", pi.GetParameter<string>("Note"));
        Assert.True(pi.IsParameterExisting("Note"));

        pi.RemoveParameter("Note");

        Assert.False(pi.IsParameterExisting("Note"));
        // After removal the name still returns a parameter object, whose value is null; a name
        // never set, below, returns null itself.
        Assert.Null(pi.GetParameter("Note").Value);
        // An unknown name gives null, or the type's default 0 through the generic reader, and an
        // empty name is never reported as existing.
        Assert.Equal((null, 0, false, false), (pi.GetParameter("Missing"), pi.GetParameter<int>("Missing"),
            pi.IsParameterExisting("Missing"), pi.IsParameterExisting("")));
        // Setting under an empty name throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => pi.SetParameterAsync("", 1));
    }

    [Fact]
    public void SchemeParameterKeepsItsDeclaredType()
    {
        var pi = CreateInstance();
        // The int 5 is converted to the declared long, so it reads back as 5L.
        pi.SetParameter("Amount", 5);
        Assert.Equal((typeof(long), 5L), (pi.GetParameter("Amount").Type, pi.GetParameter<long>("Amount")));
        // An implicit serialized value is refused for a declared scheme parameter.
        Assert.ThrowsAny<Exception>(() => pi.SetImplicitSerializedParameter("Amount", "5"));
    }

    [Fact]
    public void ClassParameterIsReadAsJsonAsClassAndByPath()
    {
        var pi = CreateInstance();
        var order = new Order { Customer = "Ann", Amount = 3 };

        pi.SetParameter("Order", order);

        // The same object reference is returned, not a copy.
        Assert.Same(order, pi.GetParameter<Order>("Order"));
        Assert.Contains("\"Customer\":\"Ann\"", pi.GetParameter("Order").SerializeValueToJson());
        Assert.Equal("Ann", pi.GetParameter<string>("Order.Customer"));
        Assert.True(pi.IsParameterExisting("Order.Customer"));
        Assert.False(pi.IsParameterExisting("Order.Missing"));
        // A trailing dot with no property name does not count as an existing path.
        Assert.False(pi.IsParameterExisting("Order."));

        pi.SetParameter("Order.Amount", 9);
        pi.RemoveParameter("Order.Customer");

        var changed = pi.GetParameter<Order>("Order");
        Assert.Null(changed.Customer);
        Assert.Equal(9, changed.Amount);
        // The dotted set and remove acted on the stored value; the object handed in still has its
        // original customer and 3.
        Assert.Equal(("Ann", 3), (order.Customer, order.Amount));
    }

    [Fact]
    public void ImplicitJsonParameterIsReadAsClass()
    {
        var pi = CreateInstance();
        // The JSON text is kept as an implicit parameter, and its fields can still be read as an
        // Order or by dotted path.
        pi.SetImplicitSerializedParameter("Order", "{\"Customer\":\"Ann\",\"Amount\":3}");

        Assert.True(pi.GetParameter("Order").IsImplicit);
        Assert.Equal(3, pi.GetParameter<Order>("Order").Amount);
        Assert.Equal("Ann", pi.GetParameter<string>("Order.Customer"));
        Assert.True(pi.IsParameterExisting("Order.Amount"));

        pi.SetParameter("Order.Customer", "Bob");

        Assert.Equal("Bob", pi.GetParameter<Order>("Order").Customer);
        // A dotted write updates the value that is serialized back to JSON.
        Assert.Contains("\"Bob\"", pi.GetParameter("Order").SerializeValueToJson());
    }

    [Fact]
    public void CloneKeepsParametersApartFromTheOriginal()
    {
        var pi = CreateInstance();
        pi.SetParameter("Note", "original");
        pi.SetParameter("Order", new Order { Customer = "Ann" });
        // The previous-instance parameter holds a clone of this instance; the assertions below
        // check how Clone treats it.
        pi.AddParameter(ParameterDefinition.Create(DefaultDefinitions.ParameterPreviousProcessInstance, pi.Clone()));

        // Parameters, class values and current activity and state are copied, so changes on either
        // side after this line must not show on the other.
        var clone = pi.Clone();
        clone.SetParameter("Note", "clone");
        clone.SetParameter("Order.Customer", "Bob");
        clone.CurrentActivityName = "Approved";
        pi.CurrentState = "Changed";
        pi.RemoveParameter("Note");

        Assert.Equal("clone", clone.GetParameter<string>("Note"));
        Assert.False(pi.IsParameterExisting("Note"));
        Assert.Equal("Ann", pi.GetParameter<string>("Order.Customer"));
        Assert.Equal("Bob", clone.GetParameter<Order>("Order").Customer);
        Assert.Equal(("Draft", "Changed"), (pi.CurrentActivityName, pi.CurrentState));
        Assert.Equal(("Approved", "Draft"), (clone.CurrentActivityName, clone.CurrentState));
        // The clone drops the previous-instance parameter while the original keeps it.
        Assert.False(clone.IsParameterExisting(DefaultDefinitions.ParameterPreviousProcessInstance.Name));
        Assert.True(pi.IsParameterExisting(DefaultDefinitions.ParameterPreviousProcessInstance.Name));
    }
}
