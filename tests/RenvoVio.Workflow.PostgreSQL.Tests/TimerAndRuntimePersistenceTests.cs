/*
 * Checks how the PostgreSQL provider stores and reads timers, runtime records, inbox items,
 * approval history, assignments and forms by calling it directly and reading back. Most tests
 * share the fixture's provider and stay apart through fresh process ids, identity names or form
 * names, and they filter shared queries such as GetTopTimersToExecuteAsync down to their own rows.
 * Tests that count runtimes or claim timer slots create and dispose their own PostgresFixture, so
 * that no other runtime record shows. The fixed past times from At keep timers due and make the
 * expected orderings certain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime.Timers;
using Xunit;

namespace RenvoVio.Workflow.PostgreSQL.Tests;

/// <summary>
/// Timers, runtime records, inbox and approval history, assignments and forms, written and read
/// through the provider as the engine calls it.
/// </summary>
public class TimerAndRuntimePersistenceTests : IClassFixture<PostgresFixture>
{
    private readonly PostgresFixture _fixture;
    /// <summary>
    /// The provider is shared by every test in the class, which is why each test keys its rows by
    /// new ids or names.
    /// </summary>
    private readonly PostgreSQLProvider _provider;

    public TimerAndRuntimePersistenceTests(PostgresFixture fixture)
    {
        _fixture = fixture;
        _provider = fixture.Provider;
    }

    /// <summary>
    /// Returns a fixed moment in the past plus the given minutes. For example, At(10) is ten
    /// minutes after At(0), so such timers are already due and their order is known.
    /// </summary>
    private static DateTime At(int minutes) => new DateTime(2001, 1, 1, 12, 0, 0).AddMinutes(minutes);

    #region Timers

    [Fact]
    public async Task RegisteredTimerIsMovedUnlessItMustNotBeOverriddenAndAnIgnoredOneIsActiveAgain()
    {
        var processId = Guid.NewGuid();

        // The second Remind registration, with the last flag false, moves the timer to At(10). The
        // third, with the flag true, leaves it at At(10). Expire is new, so the flag does not stop
        // it from being stored, and the process ends with two timers.
        await _provider.RegisterTimerAsync(processId, processId, "Remind", At(0), null, false);
        await _provider.RegisterTimerAsync(processId, processId, "Remind", At(10), null, false);
        await _provider.RegisterTimerAsync(processId, processId, "Remind", At(20), null, true);
        await _provider.RegisterTimerAsync(processId, processId, "Expire", At(5), "tenant", true);

        var timers = await _provider.GetTimersForProcessAsync(processId);

        Assert.Equal(new[] { ("Expire", At(5)), ("Remind", At(10)) }, timers.Select(t => (t.Name, t.NextExecutionDateTime)));

        // Timers are picked out of the global due list by process and name, with a limit large
        // enough to include rows from other tests.
        var remind = (await _provider.GetTopTimersToExecuteAsync(10_000)).Single(t => t.ProcessId == processId && t.Name == "Remind");
        await _provider.SetTimerIgnoreAsync(remind.TimerId);
        // After Remind is ignored, registering it again reuses the same timer id with the new
        // time, and it shows as due again.
        await _provider.RegisterTimerAsync(processId, processId, "Remind", At(30), null, false);

        var active = (await _provider.GetTopTimersToExecuteAsync(10_000)).Single(t => t.ProcessId == processId && t.Name == "Remind");
        Assert.Equal((remind.TimerId, At(30)), (active.TimerId, active.NextExecutionDateTime));
    }

    [Fact]
    public async Task ClearKeepsTheIgnoredNamesAndDeleteRemovesOneTimer()
    {
        var processId = Guid.NewGuid();
        foreach (var name in new[] { "A", "B", "C" })
            await _provider.RegisterTimerAsync(processId, processId, name, At(1), null, false);

        // ClearTimersAsync deletes every timer of the process except the names listed. Here only A
        // goes, and the empty list at the end removes all of them.
        await _provider.ClearTimersAsync(processId, new List<string> { "B", "C" });
        Assert.Equal(new[] { "B", "C" }, (await _provider.GetTimersForProcessAsync(processId)).Select(t => t.Name));

        var timerC = (await _provider.GetTopTimersToExecuteAsync(10_000)).Single(t => t.ProcessId == processId && t.Name == "C");
        // DeleteTimerAsync removes one timer by id, leaving B.
        await _provider.DeleteTimerAsync(timerC.TimerId);
        Assert.Equal(new[] { "B" }, (await _provider.GetTimersForProcessAsync(processId)).Select(t => t.Name));

        await _provider.ClearTimersAsync(processId, new List<string>());
        Assert.Empty(await _provider.GetTimersForProcessAsync(processId));
    }

    [Fact]
    public async Task TopTimersAreTheDueActiveOnesEarliestFirst()
    {
        var rootId = Guid.NewGuid();
        var childId = Guid.NewGuid();
        // Late belongs to a child process but carries rootId as its root. Future is a day ahead
        // and so is not due. Registration order is the reverse of the expected result.
        await _provider.RegisterTimerAsync(childId, rootId, "Late", At(2), null, false);
        await _provider.RegisterTimerAsync(rootId, rootId, "Early", At(1), null, false);
        await _provider.RegisterTimerAsync(rootId, rootId, "Future", DateTime.Now.AddDays(1), null, false);

        var mine = (await _provider.GetTopTimersToExecuteAsync(10_000)).Where(t => t.RootProcessId == rootId).ToList();

        // Due timers come earliest first: Early at At(1) before Late at At(2). Each keeps its own
        // ProcessId.
        Assert.Equal(new[] { ("Early", rootId), ("Late", childId) }, mine.Select(t => (t.Name, t.ProcessId)));
        // A limit of 1 returns one timer even though many are due.
        Assert.Single(await _provider.GetTopTimersToExecuteAsync(1));
    }

    [Fact]
    public async Task IgnoreTakesATimerOnceAndTheInactiveOnesCanBeDeleted()
    {
        var processId = Guid.NewGuid();
        await _provider.RegisterTimerAsync(processId, processId, "Taken", At(1), null, false);
        await _provider.RegisterTimerAsync(processId, processId, "Free", At(1), null, false);
        var taken = (await _provider.GetTopTimersToExecuteAsync(10_000)).Single(t => t.ProcessId == processId && t.Name == "Taken");

        // The count of rows changed shows that only the first ignore takes the timer. A second
        // call changes nothing and returns 0.
        Assert.Equal(1, await _provider.SetTimerIgnoreAsync(taken.TimerId));
        Assert.Equal(0, await _provider.SetTimerIgnoreAsync(taken.TimerId));
        Assert.DoesNotContain(await _provider.GetTopTimersToExecuteAsync(10_000), t => t.TimerId == taken.TimerId);

        // Removes the ignored Taken and keeps the still-active Free.
        await _provider.DeleteInactiveTimersByProcessIdAsync(processId);

        Assert.Equal(new[] { "Free" }, (await _provider.GetTimersForProcessAsync(processId)).Select(t => t.Name));
    }

    #endregion

    #region Runtimes

    [Fact]
    public async Task RuntimeStatusChangesOnlyWithTheCurrentLock()
    {
        var runtimeId = Guid.NewGuid().ToString();
        // The created record carries a lock, which the stored record repeats.
        var created = await _provider.CreateWorkflowRuntimeAsync(runtimeId, RuntimeStatus.Alive);

        var stored = await _provider.GetWorkflowRuntimeModelAsync(runtimeId);
        Assert.Equal((RuntimeStatus.Alive, created.Lock), (stored.Status, stored.Lock));
        Assert.NotNull(stored.LastAliveSignal);

        // A status change returns a new model with a different lock.
        var restoring = await _provider.UpdateWorkflowRuntimeStatusAsync(stored, RuntimeStatus.Restore);
        Assert.Equal(RuntimeStatus.Restore, restoring.Status);
        Assert.NotEqual(stored.Lock, restoring.Lock);

        // An update that still holds the old lock is refused, and the stored status stays Restore.
        await Assert.ThrowsAsync<ImpossibleToSetRuntimeStatusException>(() => _provider.UpdateWorkflowRuntimeStatusAsync(stored, RuntimeStatus.Dead));
        Assert.Equal(RuntimeStatus.Restore, (await _provider.GetWorkflowRuntimeModelAsync(runtimeId)).Status);
        Assert.Contains(await _provider.GetWorkflowRuntimesAsync(), r => r.RuntimeId == runtimeId);
    }

    [Fact]
    public async Task RestorerIsSetOnlyWithTheCurrentLock()
    {
        var runtime = await _provider.CreateWorkflowRuntimeAsync(Guid.NewGuid().ToString(), RuntimeStatus.Restore);

        // The first call sets the restorer with the current lock. The second passes the same, now
        // stale, record and gets false with that very instance back.
        var (set, withRestorer) = await _provider.UpdateWorkflowRuntimeRestorerAsync(runtime, "peer-1");
        var (setAgain, unchanged) = await _provider.UpdateWorkflowRuntimeRestorerAsync(runtime, "peer-2");

        Assert.True(set);
        Assert.Equal("peer-1", withRestorer.RestorerId);
        Assert.False(setAgain);
        Assert.Same(runtime, unchanged);
        // The stored record keeps the first restorer.
        Assert.Equal("peer-1", (await _provider.GetWorkflowRuntimeModelAsync(runtime.RuntimeId)).RestorerId);
    }

    [Fact]
    public async Task MissingRuntimeReadsAsNullAndCannotBeCreatedTwice()
    {
        var runtimeId = Guid.NewGuid().ToString();

        Assert.Null(await _provider.GetWorkflowRuntimeModelAsync(runtimeId));
        // A null model is refused with the same exception as a stale lock.
        await Assert.ThrowsAsync<ImpossibleToSetRuntimeStatusException>(() => _provider.UpdateWorkflowRuntimeStatusAsync(null, RuntimeStatus.Dead));

        await _provider.CreateWorkflowRuntimeAsync(runtimeId, RuntimeStatus.Alive);
        // Creating a second record with an existing runtime id throws.
        await Assert.ThrowsAsync<ImpossibleToSetRuntimeStatusException>(() => _provider.CreateWorkflowRuntimeAsync(runtimeId, RuntimeStatus.Alive));
    }

    [Fact]
    public async Task AliveSignalKeepsTheLock()
    {
        // A separate fixture is used because the alive signal takes no id and updates the record
        // of the provider's own runtime, own.Runtime.Id.
        using var own = new PostgresFixture();
        var provider = own.Provider;
        var before = await provider.CreateWorkflowRuntimeAsync(own.Runtime.Id, RuntimeStatus.SelfRestore);
        // The short delay makes the new signal time strictly later than the one written at
        // creation.
        await Task.Delay(20);

        await provider.SendRuntimeLastAliveSignalAsync();

        var after = await provider.GetWorkflowRuntimeModelAsync(own.Runtime.Id);
        Assert.True(after.LastAliveSignal > before.LastAliveSignal);
        // The signal leaves the lock untouched, so the record read before it is still current.
        Assert.Equal(before.Lock, after.Lock);
        // A self-restore that read the record before the signal still completes.
        await provider.UpdateWorkflowRuntimeStatusAsync(before, RuntimeStatus.Alive);
    }

    [Fact]
    public async Task OnlyLiveMultiServerRuntimesCount()
    {
        // A separate fixture keeps the counts below free of runtime records written by other
        // tests.
        using var own = new PostgresFixture();
        var provider = own.Provider;

        await provider.CreateWorkflowRuntimeAsync("single", RuntimeStatus.Single);
        await provider.CreateWorkflowRuntimeAsync("dead", RuntimeStatus.Dead);
        await provider.CreateWorkflowRuntimeAsync("terminated", RuntimeStatus.Terminated);
        // Single, Dead and Terminated records do not count as multi-server runtimes.
        Assert.False(await provider.MultiServerRuntimesExistAsync());
        Assert.Equal(0, await provider.ActiveMultiServerRuntimesCountAsync("me"));

        await provider.CreateWorkflowRuntimeAsync("me", RuntimeStatus.Alive);
        await provider.CreateWorkflowRuntimeAsync("restoring", RuntimeStatus.Restore);
        Assert.True(await provider.MultiServerRuntimesExistAsync());
        // With me Alive and restoring in Restore, runtimes exist and the count asked for by me is
        // 1.
        Assert.Equal(1, await provider.ActiveMultiServerRuntimesCountAsync("me"));
    }

    [Fact]
    public async Task RuntimesTakeTimerSlotsInTurn()
    {
        using var own = new PostgresFixture();
        var provider = own.Provider;
        // Before the provider's runtime has a record, no timer slot is handed out.
        Assert.Null(await provider.GetNextTimerDateAsync(TimerCategory.Timer, 1000));

        await provider.CreateWorkflowRuntimeAsync(own.Runtime.Id, RuntimeStatus.Alive);
        var start = DateTime.Now;
        // Each call claims the next slot. The first lands at about now, and the second is one
        // interval, 1000 ms, later.
        var first = await provider.GetNextTimerDateAsync(TimerCategory.Timer, 1000);
        var second = await provider.GetNextTimerDateAsync(TimerCategory.Timer, 1000);

        Assert.InRange(first.Value, start.AddSeconds(-1), DateTime.Now.AddSeconds(1));
        Assert.Equal(first.Value.AddSeconds(1), second.Value);

        // The slot of a live peer counts; that of a dead one does not.
        var peer = await provider.CreateWorkflowRuntimeAsync("peer", RuntimeStatus.Alive);
        var peerProvider = own.CreateProvider();
        // A provider initialised with a runtime that has no record gets null, just as the first
        // check did.
        peerProvider.Init(new Core.Runtime.WorkflowRuntime(Guid.NewGuid()));
        Assert.Null(await peerProvider.GetNextTimerDateAsync(TimerCategory.Timer, 1000));
        // Raw SQL places the live peer's next timer five minutes after the second slot.
        using (var connection = own.Provider.OpenConnection())
        using (var command = new Npgsql.NpgsqlCommand($"UPDATE \"{own.SchemaName}\".\"WorkflowRuntime\" SET \"NextTimerTime\" = @t WHERE \"RuntimeId\" = 'peer'", connection))
        {
            command.Parameters.AddWithValue("t", second.Value.AddMinutes(5));
            command.ExecuteNonQuery();
        }

        // The next slot comes one interval after the latest live peer slot: second plus 5 minutes
        // plus 1 second.
        Assert.Equal(second.Value.AddMinutes(5).AddSeconds(1), await provider.GetNextTimerDateAsync(TimerCategory.Timer, 1000));
        // Once the peer is Dead, its later slot no longer counts, and the service timer lands at
        // about now again.
        await provider.UpdateWorkflowRuntimeStatusAsync(peer, RuntimeStatus.Dead);
        var service = await provider.GetNextTimerDateAsync(TimerCategory.ServiceTimer, 60_000);
        Assert.InRange(service.Value, start.AddSeconds(-1), DateTime.Now.AddSeconds(1));

        // Asking for a slot in the AliveTimer category is rejected with
        // ArgumentOutOfRangeException.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => provider.GetNextTimerDateAsync(TimerCategory.AliveTimer, 1000));
    }

    #endregion

    #region Inbox and approvals

    [Fact]
    public async Task InboxIsWrittenReadAndDroppedPerProcess()
    {
        var processId = Guid.NewGuid();
        var identity = "inbox-" + Guid.NewGuid();
        // Three items are stored: two for the test identity in different processes, and one for
        // boss in the same process with an empty command list.
        await _provider.InsertInboxAsync(new List<InboxItem>
        {
            new() { Id = Guid.NewGuid(), ProcessId = processId, IdentityId = identity, AddingDate = At(1), AvailableCommands = new List<CommandName> { new() { Name = "Approve" }, new() { Name = "Reject" } } },
            new() { Id = Guid.NewGuid(), ProcessId = processId, IdentityId = "boss", AddingDate = At(2), AvailableCommands = new List<CommandName>() },
            new() { Id = Guid.NewGuid(), ProcessId = Guid.NewGuid(), IdentityId = identity, AddingDate = At(3), AvailableCommands = new List<CommandName> { new() { Name = "Sign" } } }
        });

        var inbox = await _provider.GetInboxByProcessIdAsync(processId);
        // Only the two items of processId come back, each with its own command list.
        Assert.Equal(new[] { identity, "boss" }, inbox.Select(i => i.IdentityId));
        Assert.Equal(new[] { "Approve", "Reject" }, inbox[0].AvailableCommands.Select(c => c.Name));
        Assert.Empty(inbox[1].AvailableCommands);

        Assert.Equal(2, await _provider.GetInboxCountByIdentityIdAsync(identity));
        // Page 2 with a page size of 1 gives the identity's other item, the one with Sign.
        var secondPage = await _provider.GetInboxByIdentityIdAsync(identity, Paging.Create(2, 1));
        Assert.Equal("Sign", Assert.Single(Assert.Single(secondPage).AvailableCommands).Name);

        // Dropping by process leaves the identity's item in the other process, so its count goes
        // from 2 to 1.
        await _provider.DropWorkflowInboxAsync(processId);
        Assert.Equal(0, await _provider.GetInboxCountByProcessIdAsync(processId));
        Assert.Equal(1, await _provider.GetInboxCountByIdentityIdAsync(identity));
    }

    [Fact]
    public async Task TransitionCompletesItsPlannedStage()
    {
        var processId = Guid.NewGuid();
        // Two planned stages are stored: no transition time, no identity, and allowed to boss and
        // deputy.
        await _provider.FillApprovalHistoryAsync(Stage(processId, 1, "Draft", "Review", "Send", null, null));
        await _provider.FillApprovalHistoryAsync(Stage(processId, 2, "Review", "Signed", "Approve", null, null));

        // A performed Draft to Review by Send fills the matching planned stage instead of adding a
        // row. The count stays 2, and the stage keeps Sort 1 and its AllowedTo while taking the
        // identity, time and comment.
        await _provider.FillApprovalHistoryAsync(Stage(processId, 3, "Draft", "Review", "Send", "author", At(5)));

        var history = await _provider.GetApprovalHistoryByProcessIdAsync(processId);
        Assert.Equal(2, history.Count);
        var done = history[0];
        Assert.Equal((1L, "author", At(5), "comment"), (done.Sort, done.IdentityId, done.TransitionTime, done.Commentary));
        Assert.Equal(new[] { "boss", "deputy" }, done.AllowedTo);
        // The Review stage stays planned.
        Assert.Null(history[1].TransitionTime);
    }

    [Fact]
    public async Task UnplannedTransitionIsAddedAndEmptyStagesAreDropped()
    {
        var processId = Guid.NewGuid();
        await _provider.FillApprovalHistoryAsync(Stage(processId, 1, "Review", "Signed", "Approve", null, null));
        // Review to Draft by Reject matches no planned stage, so it is added as a new row.
        await _provider.FillApprovalHistoryAsync(Stage(processId, 2, "Review", "Draft", "Reject", "boss", At(5)));

        // Removes stages that have no transition time, leaving only Reject.
        await _provider.DropEmptyApprovalHistoryAsync(processId);

        var history = await _provider.GetApprovalHistoryByProcessIdAsync(processId);
        Assert.Equal("Reject", Assert.Single(history).TriggerName);
        Assert.Equal(1, await _provider.GetApprovalHistoryCountByProcessIdAsync(processId));
        // One row fits page 1 of size 5, so page 2 is empty.
        Assert.Single(await _provider.GetApprovalHistoryByProcessIdAsync(processId, Paging.Create(1, 5)));
        Assert.Empty(await _provider.GetApprovalHistoryByProcessIdAsync(processId, Paging.Create(2, 5)));

        await _provider.DropApprovalHistoryByProcessIdAsync(processId);
        Assert.Equal(0, await _provider.GetApprovalHistoryCountByProcessIdAsync(processId));
    }

    [Fact]
    public async Task OutboxSummarisesTheTransitionsOfTheIdentity()
    {
        var identity = "outbox-" + Guid.NewGuid();
        var first = Guid.NewGuid();
        var second = Guid.NewGuid();
        // The identity performs three transitions across two processes. The fourth row is a
        // planned stage with no identity.
        await _provider.FillApprovalHistoryAsync(Stage(first, 1, "A", "B", "Send", identity, At(1)));
        await _provider.FillApprovalHistoryAsync(Stage(first, 2, "B", "C", "Approve", identity, At(4)));
        await _provider.FillApprovalHistoryAsync(Stage(second, 1, "A", "B", "Send", identity, At(2)));
        await _provider.FillApprovalHistoryAsync(Stage(second, 2, "B", "C", "Approve", null, null));

        var outbox = await _provider.GetOutboxByIdentityIdAsync(identity);

        Assert.Equal(2, await _provider.GetOutboxCountByIdentityIdAsync(identity));
        var latest = outbox[0];
        // The outbox has one row per process. The first process has its first approval at At(1),
        // its last at At(4), 2 approvals, and Approve last. It comes first, ahead of the second
        // process, whose only approval is at At(2).
        Assert.Equal((first, At(1), At(4), 2, "Approve"), (latest.ProcessId, latest.FirstApprovalTime, latest.LastApprovalTime, latest.ApprovalCount, latest.LastApproval));
        // Page 2 with a page size of 1 holds the second process.
        Assert.Equal(second, Assert.Single(await _provider.GetOutboxByIdentityIdAsync(identity, Paging.Create(2, 1))).ProcessId);

        // Only the three performed rows carry the identity.
        Assert.Equal(3, (await _provider.GetApprovalHistoryByIdentityIdAsync(identity)).Count);
        await _provider.DropApprovalHistoryByIdentityIdAsync(identity);
        Assert.Equal(0, await _provider.GetApprovalHistoryCountByIdentityIdAsync(identity));
    }

    /// <summary>
    /// A null time makes a planned stage: empty identity, allowed to boss and deputy, empty
    /// commentary. A time makes a performed stage with no allowed list and the comment "comment".
    /// </summary>
    private static ApprovalHistoryItem Stage(Guid processId, long sort, string from, string to, string trigger, string identityId, DateTime? time)
    {
        return new ApprovalHistoryItem
        {
            Id = Guid.NewGuid(),
            ProcessId = processId,
            IdentityId = identityId ?? string.Empty,
            AllowedTo = time == null ? new List<string> { "boss", "deputy" } : new List<string>(),
            TransitionTime = time,
            Sort = sort,
            InitialState = from,
            DestinationState = to,
            TriggerName = trigger,
            Commentary = time == null ? string.Empty : "comment"
        };
    }

    #endregion

    #region Assignments

    [Fact]
    public async Task AssignmentIsCreatedFilteredChangedAndDeleted()
    {
        var processId = Guid.NewGuid();
        var review = Form("Review", "Review the draft", true);
        await _provider.CreateAssignmentAsync(processId, review);
        await _provider.CreateAssignmentAsync(processId, Form("Sign", "Sign it", false));

        // The bool after each filter value negates it when true. Here both are false, so the
        // filter matches the Review assignment of this process.
        var stored = Assert.Single(await _provider.GetAssignmentsAsync(new AssignmentFilter().ProcessIdEqual(processId, false).CodeEquals("Review", false)));
        // A new assignment starts with status Created and not deleted, and it takes its id,
        // executor, observers and deadline from the form.
        Assert.Equal((review.Id, processId, "Review the draft", "Created", "boss", false), (stored.AssignmentId, stored.ProcessId, stored.Name, stored.StatusState, stored.Executor, stored.IsDeleted));
        Assert.Equal(new[] { "deputy" }, stored.Observers);
        Assert.Equal(review.DeadlineToComplete, stored.DeadlineToComplete);

        stored.StatusState = "In Progress";
        stored.IsDeleted = true;
        stored.Tags = new List<string> { "urgent" };
        // One update writes the status, the deleted flag and the tags together.
        await _provider.UpdateAssignmentAsync(stored);

        var notDeleted = await _provider.GetAssignmentsAsync(new AssignmentFilter().ProcessIdEqual(processId, false).IsDeleted(false));
        Assert.Equal("Sign", Assert.Single(notDeleted).AssignmentCode);
        // CodeEquals with true excludes Sign, so this returns the changed Review row.
        var changed = Assert.Single(await _provider.GetAssignmentsAsync(new AssignmentFilter().ProcessIdEqual(processId, false).CodeEquals("Sign", true)));
        Assert.Equal("In Progress", changed.StatusState);
        Assert.Equal(new[] { "urgent" }, changed.Tags);

        // Deleting removes the row itself, unlike the IsDeleted flag, which left Review readable.
        await _provider.DeleteAssignmentAsync(review.Id);
        Assert.Equal(new[] { "Sign" }, (await _provider.GetAssignmentsAsync(new AssignmentFilter().ProcessIdEqual(processId, false))).Select(a => a.AssignmentCode));
    }

    [Fact]
    public async Task AssignmentsFollowTheFilterSortingsAndPaging()
    {
        var processId = Guid.NewGuid();
        foreach (var (code, active) in new[] { ("B", true), ("A", false), ("C", true) })
            await _provider.CreateAssignmentAsync(processId, Form(code, code, active));

        var mine = new AssignmentFilter().ProcessIdEqual(processId, false);
        // Sorting names a property of Assignment through nameof.
        var byCodeDesc = new List<Sorting> { Sorting.Create(nameof(Assignment.AssignmentCode), SortDirection.Desc) };

        Assert.Equal(new[] { "C", "B", "A" }, (await _provider.GetAssignmentsAsync(mine, byCodeDesc)).Select(a => a.AssignmentCode));
        // Page 2 with a page size of 1 under descending codes holds B.
        Assert.Equal(new[] { "B" }, (await _provider.GetAssignmentsAsync(mine, byCodeDesc, Paging.Create(2, 1))).Select(a => a.AssignmentCode));
        Assert.Equal(new[] { "B", "C" }, (await _provider.GetAssignmentsAsync(new AssignmentFilter().ProcessIdEqual(processId, false).IsActive(true))).Select(a => a.AssignmentCode));
        // ProcessIdEqual with true excludes this process's rows.
        Assert.DoesNotContain(await _provider.GetAssignmentsAsync(new AssignmentFilter().ProcessIdEqual(processId, true)), a => a.ProcessId == processId);
        // A sorting name that is not a property is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => _provider.GetAssignmentsAsync(mine, new List<Sorting> { Sorting.Create("Name; DROP TABLE x") }));
    }

    /// <summary>
    /// Each form has executor boss, observer deputy, no tags and a deadline at At(60). The bool
    /// sets IsActive.
    /// </summary>
    private static AssignmentCreationForm Form(string code, string name, bool active)
    {
        return new AssignmentCreationForm
        {
            Id = Guid.NewGuid(),
            AssignmentCode = code,
            Name = name,
            Executor = "boss",
            Observers = new List<string> { "deputy" },
            Tags = new List<string>(),
            IsActive = active,
            DeadlineToComplete = At(60)
        };
    }

    #endregion

    #region Forms

    [Fact]
    public async Task FormVersionsAreCreatedUpdatedWithTheLockAndDeleted()
    {
        var name = "form-" + Guid.NewGuid();

        // The first call creates version 1. A second call with a new definition still returns
        // version 1.
        var first = await _provider.CreateNewFormIfNotExistsAsync(name, "{v1}", "t1");
        Assert.Equal((1, "{v1}"), (first.Version, first.Definition));
        Assert.Equal(1, (await _provider.CreateNewFormIfNotExistsAsync(name, "{other}", "t1")).Version);

        // A null third argument creates version 2, which then becomes the latest version returned
        // for tenant t1.
        var second = await _provider.CreateNewFormVersionAsync(name, "{v2}", null, "t1");
        Assert.Equal(2, second.Version);
        Assert.Equal("{v2}", (await _provider.GetFormAsync(name, null, "t1")).Definition);
        // Without the tenant no form is found, so forms are kept per tenant.
        Assert.Null(await _provider.GetFormAsync(name));
        // Passing 2 as the third argument is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _provider.CreateNewFormVersionAsync(name, "{again}", 2, "t1"));

        // The update with lock 0 changes one row. Repeating it with the same lock is refused, so
        // the update must have moved the lock.
        Assert.Equal(1, await _provider.UpdateFormAsync(name, 2, 0, "{v2b}", "t1"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _provider.UpdateFormAsync(name, 2, 0, "{stale}", "t1"));
        Assert.Equal("{v2b}", (await _provider.GetFormAsync(name, 2, "t1")).Definition);

        // Deleting version 2 makes version 1 the latest again.
        await _provider.DeleteFormVersionAsync(name, 2, "t1");
        Assert.Equal(1, (await _provider.GetFormAsync(name, null, "t1")).Version);
        Assert.Equal(new[] { 1 }, await _provider.GetFormVersionsAsync(name, "t1"));
        Assert.Contains(name, await _provider.GetFormNamesAsync("t1"));

        // Deleting the form removes all of its versions.
        await _provider.DeleteFormAsync(name, "t1");
        Assert.Empty(await _provider.GetFormVersionsAsync(name, "t1"));
    }

    #endregion
}
