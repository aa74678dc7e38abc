/*
 * Runs WorkflowRuntime instances against the PostgreSQL provider and checks the runtime records
 * the provider stores after StartAsync, ColdStartAsync and ShutdownAsync. Most tests make a fresh
 * provider with CreateProvider on the class fixture's shared schema. Tests that insert Alive
 * records or count live runtimes create their own PostgresFixture, which gets a separate schema
 * that is dropped on dispose. Every runtime is built by NewRuntime. TimerScheme supplies the one
 * scheme whose transition is driven only by a timer.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Xml.Linq;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Runtime.Settings;
using Xunit;

namespace RenvoVio.Workflow.PostgreSQL.Tests;

/// <summary>
/// A runtime started and shut down on the real provider: its runtime record, its start and
/// shutdown events, its timers, and the licensed number of multi-server runtimes.
/// </summary>
public class RuntimeLifecycleTests : IClassFixture<PostgresFixture>
{
    /// <summary>
    /// Shared by every test of the class; its schema is already migrated and keeps the records the
    /// tests leave behind.
    /// </summary>
    private readonly PostgresFixture _fixture;

    public RuntimeLifecycleTests(PostgresFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// The provider is passed as persistence and twice to the builder. A runtime without the
    /// builder refuses StartAsync, as the second test shows. With multiServer null, the runtime is
    /// returned unchanged and runs single-server.
    /// </summary>
    private static WorkflowRuntime NewRuntime(PostgreSQLProvider provider, MultiServerSettings multiServer = null)
    {
        var runtime = new WorkflowRuntime(Guid.NewGuid())
            .WithPersistenceProvider(provider)
            .WithBuilder(new WorkflowBuilder<XElement>(provider, new XmlWorkflowParser(), provider));
        return multiServer == null ? runtime : runtime.AsMultiServer(multiServer);
    }

    /// <summary>
    /// The code is interpolated unescaped into the Name attribute, so it must be XML-safe; callers
    /// pass "Timed" plus a hex Guid. OnTick has an Always condition, so the first one-second tick
    /// moves Waiting to the final Done.
    /// </summary>
    private static string TimerScheme(string code) =>
        $"<Process Name=\"{code}\"><Timers><Timer Name=\"Tick\" Type=\"Interval\" Value=\"1s\" /></Timers><Activities>" +
        "<Activity Name=\"Waiting\" State=\"Waiting\" IsInitial=\"true\" IsForSetState=\"true\" />" +
        "<Activity Name=\"Done\" State=\"Done\" IsFinal=\"true\" IsForSetState=\"true\" /></Activities><Transitions>" +
        "<Transition Name=\"OnTick\" From=\"Waiting\" To=\"Done\" Classifier=\"Direct\"><Triggers><Trigger Type=\"Timer\" NameRef=\"Tick\" /></Triggers>" +
        "<Conditions><Condition Type=\"Always\" /></Conditions></Transition></Transitions></Process>";

    [Fact]
    public async Task StartedRuntimeWritesItsRecordRaisesStartAndShutsDownDead()
    {
        var provider = _fixture.CreateProvider();
        var runtime = NewRuntime(provider);
        (bool Running, bool Cold)? atStart = null;
        bool? runningAtShutdown = null;
        // Records the state seen while the event runs: StartAsync is expected to raise it with
        // IsRunning already true and IsColdStart false.
        runtime.OnRuntimeStartAsync += (sender, args, _) =>
        {
            atStart = (((WorkflowRuntime)sender).IsRunning, args.IsColdStart);
            return Task.CompletedTask;
        };
        // The runtime is expected to report not running by the time the shutdown event runs.
        runtime.OnRuntimeShutdownAsync += (sender, _, _) =>
        {
            runningAtShutdown = ((WorkflowRuntime)sender).IsRunning;
            return Task.CompletedTask;
        };

        await runtime.StartAsync();

        Assert.True(runtime.IsRunning);
        Assert.Equal((true, false), atStart);
        // A runtime without multi-server settings stores its record with status Single.
        Assert.Equal(RuntimeStatus.Single, (await provider.GetWorkflowRuntimeModelAsync(runtime.Id)).Status);

        await runtime.ShutdownAsync(-1);

        Assert.False(runtime.IsRunning);
        Assert.False(runningAtShutdown);
        // The record is kept after shutdown and marked Dead rather than removed.
        Assert.Equal(RuntimeStatus.Dead, (await provider.GetWorkflowRuntimeModelAsync(runtime.Id)).Status);
    }

    [Fact]
    public async Task StartIsRefusedWithoutBuilderWhenRunningAndBesideMultiServerRuntimes()
    {
        var provider = _fixture.CreateProvider();
        var withoutBuilder = new WorkflowRuntime(Guid.NewGuid()).WithPersistenceProvider(provider);
        await Assert.ThrowsAsync<InvalidOperationException>(() => withoutBuilder.StartAsync());
        Assert.False(withoutBuilder.IsRunning);

        var runtime = NewRuntime(provider);
        await runtime.StartAsync();
        // A second start of a running runtime is refused and leaves it running.
        await Assert.ThrowsAsync<InvalidOperationException>(() => runtime.StartAsync());
        Assert.True(runtime.IsRunning);
        await runtime.ShutdownAsync(-1);

        // A single-server runtime may not share the storage with live multi-server runtimes; the
        // refused start leaves no record and a stopped runtime, which starts once they are gone.
        using var own = new PostgresFixture();
        // A bare Alive record with no runtime behind it stands for a live multi-server peer. It is
        // written in a separate schema so that it cannot block single-server starts in the other
        // tests of the class.
        var peer = await own.Provider.CreateWorkflowRuntimeAsync("peer", RuntimeStatus.Alive);
        var single = NewRuntime(own.CreateProvider());
        await Assert.ThrowsAsync<InvalidOperationException>(() => single.StartAsync());
        Assert.False(single.IsRunning);
        Assert.Null(await own.Provider.GetWorkflowRuntimeModelAsync(single.Id));

        // Once the only Alive record is Dead, nothing blocks the single-server start.
        await own.Provider.UpdateWorkflowRuntimeStatusAsync(peer, RuntimeStatus.Dead);
        await single.StartAsync();
        Assert.Equal(RuntimeStatus.Single, (await own.Provider.GetWorkflowRuntimeModelAsync(single.Id)).Status);
        await single.ShutdownAsync(-1);
    }

    [Fact]
    public async Task IntervalTimerMovesTheInstanceOnItsOwnAfterStartButNotAfterColdStart()
    {
        // A unique code keeps this scheme apart from others saved in the shared schema.
        var code = "Timed" + Guid.NewGuid().ToString("N");
        await _fixture.Provider.SaveSchemeAsync(code, false, null, TimerScheme(code), null, null);
        var processId = Guid.NewGuid();

        // A cold runtime serves the API but executes no timer, even one long due.
        var cold = NewRuntime(_fixture.CreateProvider());
        bool? coldStart = null;
        // The assignment inside Task.FromResult stores the flag and returns a completed task.
        cold.OnRuntimeStartAsync += (_, args, _) => Task.FromResult(coldStart = args.IsColdStart);
        await cold.ColdStartAsync();
        await cold.CreateInstanceAsync(code, processId);
        Assert.Equal("Tick", Assert.Single(await cold.GetProcessTimersAsync(processId)).Name);
        // 2.5 seconds exceeds the 1s interval, so the timer is overdue but, in a cold runtime, not
        // executed.
        await Task.Delay(2500);
        Assert.Equal("Waiting", await cold.GetCurrentActivityNameAsync(processId));
        await cold.ShutdownAsync(-1);
        Assert.True(coldStart);

        // A normally started runtime on the same schema picks up the timer registered by the cold
        // one.
        var runtime = NewRuntime(_fixture.CreateProvider());
        await runtime.StartAsync();
        try
        {
            // Polls every 200 ms for up to 10 seconds; the asserts below report the state if the
            // limit is reached.
            var watch = Stopwatch.StartNew();
            // The activity is stored before the status, so the wait is for both.
            while ((await runtime.GetCurrentActivityNameAsync(processId) != "Done" || await runtime.GetProcessStatusAsync(processId) != ProcessStatus.Finalized)
                   && watch.Elapsed < TimeSpan.FromSeconds(10))
                await Task.Delay(200);

            Assert.Equal("Done", await runtime.GetCurrentActivityNameAsync(processId));
            Assert.Equal(ProcessStatus.Finalized, await runtime.GetProcessStatusAsync(processId));
            // Reaching the final activity leaves the instance with no timers.
            Assert.Empty(await runtime.GetProcessTimersAsync(processId));
        }
        finally
        {
            await runtime.ShutdownAsync(-1);
        }
    }

    [Fact]
    public async Task MultiServerRuntimeBeyondTheLicensedNumberIsRefusedUntilAPlaceIsFree()
    {
        using var own = new PostgresFixture();
        // With a limit of 1, one Alive multi-server runtime may hold the storage; Dead records do
        // not count, as the restart below shows.
        var settings = new MultiServerSettings { MaxNumberOfInstances = 1 };
        var first = NewRuntime(own.CreateProvider(), settings);
        var second = NewRuntime(own.CreateProvider(), settings);

        await first.StartAsync();
        Assert.Equal(RuntimeStatus.Alive, (await own.Provider.GetWorkflowRuntimeModelAsync(first.Id)).Status);

        // The refusal is matched by the exception type's name, and ThrowsAnyAsync also accepts
        // derived types.
        var refused = await Assert.ThrowsAnyAsync<Exception>(() => second.StartAsync());
        Assert.Equal("LicenseException", refused.GetType().Name);
        Assert.False(second.IsRunning);
        Assert.Null(await own.Provider.GetWorkflowRuntimeModelAsync(second.Id));

        await first.ShutdownAsync(-1);
        Assert.Equal(RuntimeStatus.Dead, (await own.Provider.GetWorkflowRuntimeModelAsync(first.Id)).Status);

        await second.StartAsync();
        Assert.Equal(RuntimeStatus.Alive, (await own.Provider.GetWorkflowRuntimeModelAsync(second.Id)).Status);
        await second.ShutdownAsync(-1);
        Assert.Equal(RuntimeStatus.Dead, (await own.Provider.GetWorkflowRuntimeModelAsync(second.Id)).Status);
    }
}
