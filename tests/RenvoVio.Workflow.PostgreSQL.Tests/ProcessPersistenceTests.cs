/*
 * Exercises the PostgreSQL provider's process storage against the database of a shared
 * PostgresFixture. Each test builds ProcessInstance objects over one small two-activity scheme,
 * writes them through provider calls, then fills a fresh instance with the same id and compares
 * the results. Process ids come from Guid.NewGuid, so tests that share the fixture's tables never
 * read each other's rows. Order inside a test matters, because the provider throws
 * ProcessNotFoundException for many calls on an id that InitializeProcessAsync has not inserted.
 * CountRowsAsync goes around the provider on its own connection, to prove that rows are gone and
 * not merely hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Npgsql;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Model.Builder;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using Xunit;

namespace RenvoVio.Workflow.PostgreSQL.Tests;

/// <summary>
/// Process records, parameters, statuses, history, trees and deletion, written and read through
/// the provider as the engine calls it.
/// </summary>
public class ProcessPersistenceTests : IClassFixture<PostgresFixture>
{
    /// <summary>
    /// The scheme declares no parameter of this name. It is therefore stored as an undeclared
    /// persisted parameter, and comes back marked implicit with its property values rebuilt.
    /// </summary>
    public class Order { public string Customer { get; set; } public int Amount { get; set; } }

    /// <summary>
    /// NewInstance writes this onto every instance, so the creation date read back from storage can
    /// be compared exactly. In the history test, one day after it serves as the last transition
    /// date.
    /// </summary>
    private static readonly DateTime Created = new DateTime(2001, 1, 1, 12, 0, 0);

    private readonly PostgresFixture _fixture;
    private readonly PostgreSQLProvider _provider;
    /// <summary>
    /// xUnit constructs the class once per test, so this is rebuilt for each test and handed to
    /// ProcessInstance.Create.
    /// </summary>
    private readonly ProcessDefinition _scheme;
    private readonly TransitionDefinition _approve;
    private readonly TransitionDefinition _reject;

    public ProcessPersistenceTests(PostgresFixture fixture)
    {
        _fixture = fixture;
        _provider = fixture.Provider;

        // Draft is the initial activity and Approved the final one. The Approve command moves
        // Draft to Approved as a Direct transition, and Reject moves back as a Reverse one. Amount
        // is declared as a persisted long, so an int set on it is read back as long.
        var builder = ProcessDefinitionBuilder.Create("Document");
        builder.CreateActivity("Draft").State("Draft").Initial().Ref(out var draft);
        builder.CreateActivity("Approved").State("Approved").Final().Ref(out var approved);
        builder.CreateCommand("Approve").Ref(out var approveCommand);
        builder.CreateCommand("Reject").Ref(out var rejectCommand);
        builder.CreateTransition("Draft_Approved", draft, approved).TriggeredByCommand(approveCommand);
        builder.UpdateTransition("Draft_Approved").Direct().Ref(out _approve);
        builder.CreateTransition("Approved_Draft", approved, draft).TriggeredByCommand(rejectCommand);
        builder.UpdateTransition("Approved_Draft").Reverse().Ref(out _reject);
        builder.CreateParameter("Amount", typeof(long), ParameterPurpose.Persistence);
        _scheme = builder.ProcessDefinition;
    }

    /// <summary>
    /// Without a scheme id, the instance points at Guid.Empty. The tests read stored data back by
    /// building a fresh instance with an existing process id and passing it to the provider's Fill
    /// methods.
    /// </summary>
    private ProcessInstance NewInstance(Guid processId, Guid? schemeId = null)
    {
        var instance = ProcessInstance.Create(_fixture.Runtime, schemeId ?? Guid.Empty, processId, _scheme);
        instance.CreationDate = Created;
        return instance;
    }

    private async Task<ProcessInstance> CreateProcessAsync(Guid? processId = null)
    {
        var instance = NewInstance(processId ?? Guid.NewGuid());
        await _provider.InitializeProcessAsync(instance);
        return instance;
    }

    /// <summary>
    /// Counts rows straight from the fixture's schema. The table and column are spliced in as
    /// quoted identifiers, and the ids are sent as one uuid array matched with ANY. COUNT(*) comes
    /// back as a PostgreSQL bigint, hence the cast to long.
    /// </summary>
    private async Task<long> CountRowsAsync(string table, string column, params Guid[] ids)
    {
        await using var connection = new NpgsqlConnection(_fixture.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand($"SELECT COUNT(*) FROM \"{_fixture.SchemaName}\".\"{table}\" WHERE \"{column}\" = ANY(@ids)", connection);
        command.Parameters.Add(new NpgsqlParameter<Guid[]>("ids", ids));
        return (long) await command.ExecuteScalarAsync();
    }

    #region Process record

    [Fact]
    public async Task CreatedProcessIsFilledBackAtItsInitialActivity()
    {
        var created = await CreateProcessAsync();

        // Clearing CreationDate makes the assertion below prove that the date came from the stored
        // row, not from NewInstance.
        var loaded = NewInstance(created.ProcessId);
        loaded.CreationDate = default;
        await _provider.FillSystemProcessParametersAsync(loaded);

        // A process stored without a root reads back as its own root with no parent.
        // LastTransitionDate stays null until a transition has been written.
        Assert.Equal(("Draft", "Draft", created.ProcessId, (Guid?) null, Created, (DateTime?) null),
            (loaded.CurrentActivityName, loaded.CurrentState, loaded.RootProcessId, loaded.ParentProcessId, loaded.CreationDate, loaded.LastTransitionDate));
        Assert.True(await _provider.IsProcessExistsAsync(created.ProcessId));
        Assert.False(await _provider.IsProcessExistsAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task StoredProcessCannotBeCreatedAgainAndAMissingOneCannotBeFilled()
    {
        var created = await CreateProcessAsync();

        // Inserting the same id twice is refused with ProcessAlredyExistsException. Filling an id
        // that was never inserted throws ProcessNotFoundException.
        await Assert.ThrowsAsync<ProcessAlredyExistsException>(() => _provider.InitializeProcessAsync(NewInstance(created.ProcessId)));
        await Assert.ThrowsAsync<ProcessNotFoundException>(() => _provider.FillSystemProcessParametersAsync(NewInstance(Guid.NewGuid())));
    }

    [Fact]
    public async Task BindingToANewSchemeWritesItsId()
    {
        var created = await CreateProcessAsync();
        var newSchemeId = Guid.NewGuid();

        // The new scheme id is taken from the instance. The query below reads the SchemeId column
        // directly from the provider's process table, and binding an unknown process throws.
        await _provider.BindProcessToNewSchemeAsync(NewInstance(created.ProcessId, newSchemeId));

        await using var connection = await _provider.OpenConnectionAsync();
        await using var command = new NpgsqlCommand($"SELECT \"SchemeId\" FROM {_provider.WorkflowProcessInstance.ObjectName} WHERE \"Id\" = @id", connection);
        command.Parameters.Add(new NpgsqlParameter<Guid>("id", created.ProcessId));
        Assert.Equal(newSchemeId, (Guid) await command.ExecuteScalarAsync());
        await Assert.ThrowsAsync<ProcessNotFoundException>(() => _provider.BindProcessToNewSchemeAsync(NewInstance(Guid.NewGuid(), newSchemeId)));
    }

    #endregion

    #region Parameters

    [Fact]
    public async Task PersistedParametersAreReadBackAsTheSchemeDeclaresThemOrAsJson()
    {
        var created = await CreateProcessAsync();
        // The int 5 goes into Amount, which the scheme declares as long, so it comes back as type
        // long with value 5L. Draft is set without the persistence purpose, and after the reload
        // it is absent.
        await created.SetParameterAsync("Amount", 5, ParameterPurpose.Persistence);
        await created.SetParameterAsync("Order", new Order { Customer = "Ann", Amount = 3 }, ParameterPurpose.Persistence);
        await created.SetParameterAsync("Draft", "scratch");
        await _provider.SavePersistenceParametersAsync(created);

        var loaded = NewInstance(created.ProcessId);
        await _provider.FillProcessParametersAsync(loaded);

        Assert.Equal((typeof(long), 5L), (loaded.GetParameter("Amount").Type, loaded.GetParameter<long>("Amount")));
        Assert.True(loaded.GetParameter("Order").IsImplicit);
        Assert.Equal(("Ann", 3), (loaded.GetParameter<Order>("Order").Customer, loaded.GetParameter<Order>("Order").Amount));
        Assert.Null(loaded.GetParameter("Draft"));
        // FillProcessParametersAsync also fills the system values, which is why the current
        // activity is known without calling FillSystemProcessParametersAsync.
        Assert.Equal("Draft", loaded.CurrentActivityName);
    }

    [Fact]
    public async Task SavingAgainUpdatesEvenFromAnUnfilledInstanceAndANullValueDeletes()
    {
        var created = await CreateProcessAsync();
        await created.SetParameterAsync("Amount", 5, ParameterPurpose.Persistence);
        await created.SetParameterAsync("Note", "first", ParameterPurpose.Persistence);
        await _provider.SavePersistenceParametersAsync(created);

        // This instance never read the stored values. Even so, saving Amount 9 overwrites the
        // existing row instead of adding a second one, as the final count of one row shows.
        var other = NewInstance(created.ProcessId);
        await other.SetParameterAsync("Amount", 9, ParameterPurpose.Persistence);
        await _provider.SavePersistenceParametersAsync(other);

        var loaded = NewInstance(created.ProcessId);
        await _provider.FillPersistedProcessParametersAsync(loaded);
        Assert.Equal(9L, loaded.GetParameter<long>("Amount"));
        // Amount is set here without a purpose, yet SavePersistenceParameterAsync still writes it
        // because the scheme declares it persisted. Note is removed from the instance, so saving
        // it by name deletes its row.
        await loaded.SetParameterAsync("Amount", 7);
        loaded.RemoveParameter("Note");
        await _provider.SavePersistenceParameterAsync(loaded, "Amount");
        await _provider.SavePersistenceParameterAsync(loaded, "Note");

        var reloaded = NewInstance(created.ProcessId);
        await _provider.FillPersistedProcessParameterAsync(reloaded, "Amount");
        await _provider.FillPersistedProcessParameterAsync(reloaded, "Note");

        Assert.Equal(7L, reloaded.GetParameter<long>("Amount"));
        Assert.Null(reloaded.GetParameter("Note"));
        // Only Amount's row remains: it was updated in place each time, and Note's row was
        // deleted.
        Assert.Equal(1, await CountRowsAsync("WorkflowProcessInstancePersistence", "ProcessId", created.ProcessId));
    }

    #endregion

    #region Status

    [Fact]
    public async Task RunningIsTakenOnceAndTheOtherStatusesAreSetFreely()
    {
        var process = await CreateProcessAsync();
        var runtimeId = _fixture.Runtime.Id;

        // Initialized is set and read back before Running is tried.
        await _provider.SetWorkflowInitializedAsync(process);
        Assert.Equal(ProcessStatus.Initialized, await _provider.GetInstanceStatusAsync(process.ProcessId));

        await _provider.SetWorkflowRunningAsync(process);
        // Running can be taken only once. A second attempt throws through either method while the
        // process is already Running. The running list can be filtered by the runtime id that took
        // the process.
        await Assert.ThrowsAsync<ImpossibleToSetStatusException>(() => _provider.SetWorkflowRunningAsync(process));
        await Assert.ThrowsAsync<ImpossibleToSetStatusException>(() => _provider.SetProcessStatusAsync(process.ProcessId, ProcessStatus.Running));
        Assert.Contains(process.ProcessId, await _provider.GetRunningProcessesAsync(runtimeId));
        Assert.Contains(process.ProcessId, await _provider.GetRunningProcessesAsync());
        // A runtime id that never took the process must not see it in its filtered list.
        Assert.DoesNotContain(process.ProcessId, await _provider.GetRunningProcessesAsync("another runtime"));

        // Other statuses are written without that check, and Running can be set again after the
        // process has moved to Error. A finalized process drops out of the unfiltered running
        // list.
        await _provider.SetProcessStatusAsync(process.ProcessId, ProcessStatus.Error);
        Assert.Equal(ProcessStatus.Error, await _provider.GetInstanceStatusAsync(process.ProcessId));
        await _provider.SetProcessStatusAsync(process.ProcessId, ProcessStatus.Running);
        await _provider.SetWorkflowIdledAsync(process);
        Assert.Equal(ProcessStatus.Idled, await _provider.GetInstanceStatusAsync(process.ProcessId));
        await _provider.SetWorkflowFinalizedAsync(process);
        Assert.Equal(ProcessStatus.Finalized, await _provider.GetInstanceStatusAsync(process.ProcessId));
        Assert.DoesNotContain(process.ProcessId, await _provider.GetRunningProcessesAsync());
    }

    [Fact]
    public async Task OfRuntimesRacingForAProcessOnlyOneTakesIt()
    {
        var process = await CreateProcessAsync();
        // The process is idled first, so it is free to be taken.
        await _provider.SetWorkflowIdledAsync(process);

        // Eight providers on the same database, each bound to its own new runtime, race to set
        // Running on this one process.
        var providers = Enumerable.Range(0, 8).Select(_ =>
        {
            var provider = _fixture.CreateProvider();
            provider.Init(new WorkflowRuntime(Guid.NewGuid()));
            return provider;
        }).ToList();

        // A loser gets ImpossibleToSetStatusException and returns null. The winner returns its
        // runtime id, under which the process then shows as running. Whatever the timing, exactly
        // one non-null id must remain.
        var attempts = providers.Select(async p =>
        {
            try
            {
                await p.SetProcessStatusAsync(process.ProcessId, ProcessStatus.Running);
                return p.Runtime.Id;
            }
            catch (ImpossibleToSetStatusException)
            {
                return null;
            }
        });

        var winners = (await Task.WhenAll(attempts)).Where(id => id != null).ToList();

        Assert.Single(winners);
        Assert.Contains(process.ProcessId, await _provider.GetRunningProcessesAsync(winners[0]));
    }

    [Fact]
    public async Task StatusOfAProcessThatIsNotStoredIsNeitherReadNorWritten()
    {
        var missing = Guid.NewGuid();

        // Reading the status of a missing process throws StatusNotDefinedException. Writing one
        // throws ProcessNotFoundException for Idled and Running alike, so Running is not granted
        // to a process that does not exist.
        await Assert.ThrowsAsync<StatusNotDefinedException>(() => _provider.GetInstanceStatusAsync(missing));
        await Assert.ThrowsAsync<ProcessNotFoundException>(() => _provider.SetProcessStatusAsync(missing, ProcessStatus.Idled));
        await Assert.ThrowsAsync<ProcessNotFoundException>(() => _provider.SetProcessStatusAsync(missing, ProcessStatus.Running));
    }

    #endregion

    #region State and history

    [Fact]
    public async Task TransitionsWriteTheStateAndTheHistoryInOrder()
    {
        var process = await CreateProcessAsync();
        // The identities set here go into every history record: the impersonated one as actor and
        // the identity as executor.
        process.CurrentActivityName = "Draft";
        process.CurrentState = "Draft";
        process.IdentityId = "boss";
        process.ImpersonatedIdentityId = "clerk";
        await _provider.WriteInitialRecordToHistoryAsync(process);

        // Because StartTransitionTime is set, the first transition's record carries a duration.
        process.StartTransitionTime = _fixture.Runtime.RuntimeDateTimeNow;
        process.LastTransitionDate = Created.AddDays(1);
        // After Approve then Reject, the process is back at Draft with Approved as its previous
        // activity. The previous activity for Direct becomes Draft and the one for Reverse becomes
        // Approved.
        await _provider.UpdatePersistenceStateAsync(process, _approve);
        await _provider.UpdatePersistenceStateAsync(process, _reject);

        var loaded = NewInstance(process.ProcessId);
        await _provider.FillSystemProcessParametersAsync(loaded);
        Assert.Equal(("Draft", "Draft", "Approved", "Approved", "Draft", "Approved", Created.AddDays(1)),
            (loaded.CurrentActivityName, loaded.CurrentState, loaded.PreviousActivityName, loaded.PreviousState,
                loaded.PreviousActivityForDirectName, loaded.PreviousActivityForReverseName, loaded.LastTransitionDate.Value));

        // There are three records: the initial one, with no classifier or trigger, and one for
        // each transition, named after the command that fired it.
        Assert.Equal(3, await _provider.GetProcessHistoryCountAsync(process.ProcessId));
        var history = await _provider.GetProcessHistoryAsync(process.ProcessId);
        Assert.Equal(new[]
            {
                ("Draft", "Draft", TransitionClassifier.NotSpecified, (string) null, true),
                ("Draft", "Approved", TransitionClassifier.Direct, "Approve", true),
                ("Approved", "Draft", TransitionClassifier.Reverse, "Reject", true)
            },
            history.Select(h => (h.FromActivityName, h.ToActivityName, h.TransitionClassifier, h.TriggerName, h.IsFinalised)));
        Assert.All(history, h => Assert.Equal(("clerk", "boss"), (h.ActorIdentityId, h.ExecutorIdentityId)));
        Assert.NotNull(history[1].TransitionDuration);

        // Page 2 with two records per page holds only the third record.
        var secondPage = await _provider.GetProcessHistoryAsync(process.ProcessId, Paging.Create(2, 2));
        Assert.Equal("Reject", secondPage.Single().TriggerName);
    }

    [Fact]
    public async Task StateOfATargetThatDisablesItIsNotWritten()
    {
        var process = await CreateProcessAsync();
        // Per this test's expectation, these flags make the target one whose state is not written.
        // The stored activity stays Draft, and no history record is added.
        var hidden = ActivityDefinition.Create("Hidden", "Hidden", false, false, false, false, true, true, false);

        await _provider.UpdatePersistenceStateAsync(process, TransitionDefinition.Create(_approve.From, hidden));

        var loaded = NewInstance(process.ProcessId);
        await _provider.FillSystemProcessParametersAsync(loaded);
        Assert.Equal("Draft", loaded.CurrentActivityName);
        Assert.Equal(0, await _provider.GetProcessHistoryCountAsync(process.ProcessId));
    }

    [Fact]
    public async Task HistoryIsLeftOutWhenTurnedOffAndGoesToTheRootWhenAsked()
    {
        var root = await CreateProcessAsync();
        var subprocess = NewInstance(Guid.NewGuid());
        subprocess.RootProcessId = root.ProcessId;
        subprocess.ParentProcessId = root.ProcessId;
        await _provider.InitializeProcessAsync(subprocess);

        // A provider with WriteToHistory off writes no history record, neither for a transition
        // nor for the initial record.
        var withoutHistory = _fixture.CreateProvider(o => o.WriteToHistory = false);
        withoutHistory.Init(_fixture.Runtime);
        await withoutHistory.UpdatePersistenceStateAsync(subprocess, _approve);
        await withoutHistory.WriteInitialRecordToHistoryAsync(subprocess);

        // With WriteSubProcessToRoot on, the subprocess's transition record is filed under the
        // root's id. The subprocess therefore counts none and the root counts one.
        var toRoot = _fixture.CreateProvider(o => o.WriteSubProcessToRoot = true);
        toRoot.Init(_fixture.Runtime);
        await toRoot.UpdatePersistenceStateAsync(subprocess, _approve);

        Assert.Equal(0, await _provider.GetProcessHistoryCountAsync(subprocess.ProcessId));
        Assert.Equal(1, await _provider.GetProcessHistoryCountAsync(root.ProcessId));
    }

    #endregion

    #region Trees and deletion

    [Fact]
    public async Task TreeHoldsTheRootAndEverySubprocessUnderIt()
    {
        var root = await CreateProcessAsync();
        var child = NewInstance(Guid.NewGuid());
        child.RootProcessId = root.ProcessId;
        child.ParentProcessId = root.ProcessId;
        child.SubprocessName = "Child";
        await _provider.InitializeProcessAsync(child);
        var grandchild = NewInstance(Guid.NewGuid());
        grandchild.RootProcessId = root.ProcessId;
        grandchild.ParentProcessId = child.ProcessId;
        grandchild.SubprocessName = "Grandchild";
        await _provider.InitializeProcessAsync(grandchild);
        // An unrelated process that must not show up in the tree.
        await CreateProcessAsync();

        var tree = await _provider.GetProcessInstanceTreeAsync(root.ProcessId);

        // Both sides are sorted by id, because the tree's own order is not asserted. The root has
        // no parent and no subprocess name, and every node, the root included, names the root as
        // RootProcessId.
        Assert.Equal(
            new[] { (root.ProcessId, (Guid?) null, (string) null), (child.ProcessId, root.ProcessId, "Child"), (grandchild.ProcessId, child.ProcessId, "Grandchild") }
                .OrderBy(i => i.Item1),
            tree.Select(i => (i.Id, i.ParentProcessId, i.SubprocessName)).OrderBy(i => i.Id));
        Assert.All(tree, i => Assert.Equal(root.ProcessId, i.RootProcessId));
    }

    [Fact]
    public async Task DeletingProcessesRemovesEveryRowOfThemAndIgnoresMissingOnes()
    {
        // This idled process is not deleted; it checks that deletion stays within the given ids.
        var kept = await CreateProcessAsync();
        await _provider.SetWorkflowIdledAsync(kept);
        var ids = new List<Guid>();
        // Each of the two processes gets a row in all six tables counted below: record, status,
        // persisted parameter, history, timer and inbox.
        for (var i = 0; i < 2; i++)
        {
            var process = await CreateProcessAsync();
            ids.Add(process.ProcessId);
            await process.SetParameterAsync("Amount", 5, ParameterPurpose.Persistence);
            await _provider.SavePersistenceParametersAsync(process);
            await _provider.SetWorkflowIdledAsync(process);
            await _provider.WriteInitialRecordToHistoryAsync(process);
            await _provider.RegisterTimerAsync(process.ProcessId, process.ProcessId, "Remind", Created, null, false);
            await _provider.InsertInboxAsync(new List<InboxItem>
            {
                new InboxItem { Id = Guid.NewGuid(), ProcessId = process.ProcessId, IdentityId = "boss", AddingDate = Created, AvailableCommands = new List<CommandName>() }
            });
        }

        // The first id is deleted alone. The array call then repeats it together with the second
        // id and an id that was never stored, and neither absent id causes an error.
        await _provider.DeleteProcessAsync(ids[0]);
        await _provider.DeleteProcessAsync(ids.Append(Guid.NewGuid()).ToArray());

        var all = ids.ToArray();
        Assert.Equal(new long[] { 0, 0, 0, 0, 0, 0 }, new[]
        {
            await CountRowsAsync("WorkflowProcessInstance", "Id", all),
            await CountRowsAsync("WorkflowProcessInstanceStatus", "Id", all),
            await CountRowsAsync("WorkflowProcessInstancePersistence", "ProcessId", all),
            await CountRowsAsync("WorkflowProcessTransitionHistory", "ProcessId", all),
            await CountRowsAsync("WorkflowProcessTimer", "ProcessId", all),
            await CountRowsAsync("WorkflowInbox", "ProcessId", all)
        });
        Assert.True(await _provider.IsProcessExistsAsync(kept.ProcessId));
        Assert.Equal(ProcessStatus.Idled, await _provider.GetInstanceStatusAsync(kept.ProcessId));
    }

    #endregion
}
