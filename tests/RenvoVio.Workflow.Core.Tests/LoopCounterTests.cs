/*
 * Each test creates an instance of a one-activity scheme and sets up a loop that keeps its state
 * and counter in the instance parameters it is given. It initialises the loop, steps it, and reads
 * the counter values through the instance. Indexes count from 1 at initialisation and rise by one
 * with each step.
 */
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Model.Builder;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Plugins;
using RenvoVio.Workflow.Plugins.LoopsPlugin;
using Xunit;

namespace RenvoVio.Workflow.Core.Tests;

/// <summary>
/// The previous counter of a loop that has taken two steps, read from an instance's parameters.
/// </summary>
public class LoopCounterTests
{
    private static ProcessInstance CreateInstance()
    {
        var builder = ProcessDefinitionBuilder.Create("Loops");
        builder.CreateActivity("Start").State("Start").Initial();
        return ProcessInstance.Create(new WorkflowRuntime(Guid.NewGuid()), Guid.NewGuid(), Guid.NewGuid(), builder.ProcessDefinition);
    }

    [Fact]
    public async Task DecrementingForLoopGivesTheValueBeforeTheCurrentOne()
    {
        var pi = CreateInstance();
        // Counts down from 10 toward 0 by 1; Step stays positive, and StepType gives the
        // direction.
        var loop = new LoopForInt { Name = "L", StateParameterName = "LState", CounterValueParameterName = "LCounter",
            StartValue = 10, Step = 1, EndValue = 0, StepType = StepsType.Decrement };
        await loop.InitAsync(pi);
        await loop.DoStepAsyncAsync(pi);

        var prev = await loop.GetPrevCounterValueAsync(pi);

        // Init puts 10 at index 1 and one step moves to 9 at index 2, so the previous value is 10
        // and the current one is 9. The numeric counter is read back as a string.
        Assert.Equal((1, "10"), (prev.Index, prev.GetValue<string>()));
        var current = await loop.GetCurrentCounterValueAsync(pi);
        Assert.Equal((2, "9"), (current.Index, current.GetValue<string>()));
    }

    [Fact]
    public async Task ForeachLoopGivesTheElementBeforeTheCurrentOne()
    {
        var pi = CreateInstance();
        // The foreach loop walks the list it is given; its counter value is the element itself.
        var loop = new LoopForeach(new List<object> { "a", "b", "c" }) { Name = "L", StateParameterName = "LState", CounterValueParameterName = "LCounter" };
        await loop.InitAsync(pi);
        await loop.DoStepAsyncAsync(pi);
        await loop.DoStepAsyncAsync(pi);

        var prev = await loop.GetPrevCounterValueAsync(pi);

        // Init gives "a" at index 1, and two steps give "b" at 2 and "c" at 3, so the previous
        // element is "b".
        Assert.Equal((2, "b"), (prev.Index, prev.GetValue<string>()));
    }
}
