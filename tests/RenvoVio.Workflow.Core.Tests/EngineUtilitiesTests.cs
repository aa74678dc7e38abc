/*
 * Each test sets up a single edge case and checks that the engine carries on rather than failing.
 * The cases are a blank transition expression beside a valid one, a dotted write into a property
 * that holds a dictionary, a memory logger that has reached its process limit, a queue built with
 * a negative size, and a retried task whose attempt is canceled.
 */
using RenvoVio.Workflow.Core.CodeActions;
using RenvoVio.Workflow.Core.Logging;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Model.Builder;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Utils;
using Xunit;

namespace RenvoVio.Workflow.Core.Tests;

/// <summary>
/// Expression compilation of a scheme, dynamic parameters, the in-memory process log, its fixed
/// size queue and the retry helper.
/// </summary>
public class EngineUtilitiesTests
{
    [Fact]
    public async Task ASchemeWithAnEmptyExpressionConditionStillCompilesItsOtherExpressions()
    {
        var builder = ProcessDefinitionBuilder.Create("Invoice");
        builder.CreateActivity("Draft").State("Draft").Initial();
        builder.CreateActivity("Approved").State("Approved").Final();
        builder.CreateParameter("Amount", typeof(long));
        var pd = builder.ProcessDefinition;
        builder.CreateTransition("Big", pd.FindActivity("Draft"), pd.FindActivity("Approved"))
            .Conditional().CreateExpression("@Amount > 100");
        // The empty expression on Blank must not stop Big from compiling into the same invoker.
        builder.CreateTransition("Blank", pd.FindActivity("Draft"), pd.FindActivity("Approved"))
            .Conditional().CreateExpression("");
        var pi = ProcessInstance.Create(new WorkflowRuntime(Guid.NewGuid()), Guid.NewGuid(), Guid.NewGuid(), pd);

        var invoker = ExpressionsCompiler.CompileExpressions(pd);

        pi.SetParameter("Amount", 150L);
        Assert.True(await invoker.InvokeAsync("Big", pi));
    }

    [Fact]
    public void ADottedPropertySetUnderAPlainDictionaryIsKept()
    {
        var order = new DynamicParameter();
        // Address holds a plain dictionary rather than a nested dynamic parameter.
        order.SetProperty("Address", new Dictionary<string, object> { ["City"] = "Oslo" });

        // The dotted path must reach into that dictionary and change its City key, rather than the
        // value being lost.
        order.SetProperty("Address.City", "Bergen");

        Assert.Equal("Bergen", order.GetProperty("Address.City"));
    }

    [Fact]
    public async Task AFullMemoryLoggerKeepsLoggingTheProcessesItAlreadyTracks()
    {
        // The test relies on these two arguments making the logger full once it tracks its first
        // process.
        var log = new MemoryProcessLogger(10, 1);
        var processId = Guid.NewGuid();

        log.Write(new ProcessLogEntry { ProcessId = processId, Message = "first" });
        log.Write(new ProcessLogEntry { ProcessId = processId, Message = "second" });
        // A write for a process the full logger does not track must not disturb the entries of the
        // one it already tracks.
        log.Write(new ProcessLogEntry { ProcessId = Guid.NewGuid(), Message = "other" });

        // The read is filtered by process id, and both entries come back in the order they were
        // written.
        Assert.Equal(new[] { "first", "second" }, (await log.ReadAllAsync(processId)).Select(e => e.Message));
    }

    [Fact]
    public void EnqueueingIntoAQueueOfNegativeSizeReturns()
    {
        var queue = new FixedSizedQueue<int>(-1);

        // Task.Run with a ten-second Wait turns a hanging Enqueue into a failed assertion instead
        // of a stuck test run.
        Assert.True(Task.Run(() => queue.Enqueue(1)).Wait(TimeSpan.FromSeconds(10)));
        Assert.Empty(queue);
    }

    [Fact]
    public async Task ACanceledAttemptOfARetriedTaskIsReportedAsCanceled()
    {
        // The token is already canceled, so each attempt returns a canceled task at once.
        Func<Task> canceled = () => Task.FromCanceled(new CancellationToken(true));

        // RetryAsync is given two attempts and no delay; ThrowsAnyAsync also accepts
        // TaskCanceledException, which derives from OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => canceled.RetryAsync(2, TimeSpan.Zero));
    }
}
