/*
 * Integration tests that drive one MySQLProvider directly, each against a shared MySQL fixture, to
 * check what the provider stores for parameters, timers, the runtime record, global parameters,
 * scheme tags, inlining links, assignments and form versions. The constructor builds a runtime
 * around the provider and binds the provider to it, so calls that go through the runtime and calls
 * made on the provider hit the same tables. Fixed timestamps from At and random codes, tenants and
 * types from Guid keep each test's rows apart from the others' rows in the shared database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Model.Builder;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using Xunit;

namespace RenvoVio.Workflow.MySQL.Tests;

/// <summary>
/// What the provider stores apart from running processes, written and read as the engine calls
/// it: parameters, timers, runtime records, global parameters, tags, inlining, assignments and
/// forms. These are the members whose SQL differs most from the PostgreSQL provider's.
/// </summary>
public class ProviderStorageTests : IClassFixture<MySqlFixture>
{
    private readonly MySqlFixture _fixture;
    private readonly MySQLProvider _provider;
    private readonly WorkflowRuntime _runtime;

    public ProviderStorageTests(MySqlFixture fixture)
    {
        _fixture = fixture;
        _provider = fixture.CreateProvider();
        // The provider fills two builder roles here, so the builder reads and writes schemes
        // through the same connection settings the tests assert on.
        _runtime = new WorkflowRuntime(Guid.NewGuid())
            .WithPersistenceProvider(_provider)
            .WithBuilder(new WorkflowBuilder<XElement>(_provider, new XmlWorkflowParser(), _provider));
        // Bound without StartAsync, so no background timer processing runs while the provider is
        // called by hand.
        _provider.Init(_runtime);
    }

    /// <summary>
    /// A fixed base date makes stored times comparable for equality and ordering; it lies in the
    /// past, so every timer registered with it is already due.
    /// </summary>
    private static DateTime At(int minutes) => new DateTime(2001, 1, 1, 12, 0, 0).AddMinutes(minutes);

    /// <summary>
    /// A random suffix keeps scheme codes unique in the shared database, so a scheme saved by
    /// another test or run never matches.
    /// </summary>
    private static string NewCode() => "Scheme" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// A two-activity scheme with one automatic, always-true transition, only complete enough for
    /// the provider to store and parse it.
    /// </summary>
    private static string SchemeText(string code) =>
        $"<Process Name=\"{code}\"><Activities>" +
        "<Activity Name=\"Draft\" State=\"Draft\" IsInitial=\"true\" /><Activity Name=\"Done\" State=\"Done\" IsFinal=\"true\" />" +
        "</Activities><Transitions><Transition Name=\"Finish\" From=\"Draft\" To=\"Done\" Classifier=\"Direct\"><Triggers><Trigger Type=\"Auto\" /></Triggers>" +
        "<Conditions><Condition Type=\"Always\" /></Conditions></Transition></Transitions></Process>";

    /// <summary>
    /// Null lists are swapped for empty ones, so every scheme reaches the provider with real
    /// inlined and tag lists.
    /// </summary>
    private Task SaveDesignerSchemeAsync(string code, string tenantId = null, bool canBeInlined = false, List<string> inlined = null, List<string> tags = null) =>
        _provider.SaveSchemeAsync(code, canBeInlined, inlined ?? new List<string>(), SchemeText(code), tags ?? new List<string>(), tenantId);

    /// <summary>
    /// Builds the definition in code rather than from a stored scheme, declaring Amount as a long
    /// persistence parameter so a stored int comes back as a long.
    /// </summary>
    private ProcessInstance NewInstance(Guid processId)
    {
        var builder = ProcessDefinitionBuilder.Create("Document");
        builder.CreateActivity("Draft").State("Draft").Initial();
        builder.CreateParameter("Amount", typeof(long), ParameterPurpose.Persistence);
        // Guid.Empty is passed as the scheme id, as these tests never read the process scheme
        // back.
        var instance = ProcessInstance.Create(_runtime, Guid.Empty, processId, builder.ProcessDefinition);
        instance.CreationDate = At(0);
        return instance;
    }

    [Fact]
    public async Task PersistedParametersAreSavedByCaseSensitiveNameUpdatedAndDeletedByANullValue()
    {
        var created = NewInstance(Guid.NewGuid());
        await _provider.InitializeProcessAsync(created);
        // A second initialization of the same process id is rejected rather than overwriting the
        // row.
        await Assert.ThrowsAsync<ProcessAlredyExistsException>(() => _provider.InitializeProcessAsync(created));
        await created.SetParameterAsync("Amount", 5, ParameterPurpose.Persistence);
        await created.SetParameterAsync("Note", "first", ParameterPurpose.Persistence);
        // Differs from Note only by case; the later assert expects both to survive as separate
        // rows.
        await created.SetParameterAsync("note", "apart", ParameterPurpose.Persistence);
        await _provider.SavePersistenceParametersAsync(created);

        var loaded = NewInstance(created.ProcessId);
        await _provider.FillProcessParametersAsync(loaded);
        // Amount was set as the int 5 but reads back as 5L because the definition types it as
        // long; the current activity name comes back with the parameters, filled from the initial
        // activity.
        Assert.Equal((5L, "first", "apart", "Draft"),
            (loaded.GetParameter<long>("Amount"), loaded.GetParameter<string>("Note"), loaded.GetParameter<string>("note"), loaded.CurrentActivityName));
        await loaded.SetParameterAsync("Amount", 7);
        // Removing the parameter leaves no value, so the single-parameter save below writes null,
        // which deletes the stored Note row.
        loaded.RemoveParameter("Note");
        await _provider.SavePersistenceParameterAsync(loaded, "Amount");
        await _provider.SavePersistenceParameterAsync(loaded, "Note");

        var reloaded = NewInstance(created.ProcessId);
        await _provider.FillPersistedProcessParametersAsync(reloaded);
        Assert.Equal(7L, reloaded.GetParameter<long>("Amount"));
        Assert.Null(reloaded.GetParameter("Note"));
    }

    [Fact]
    public async Task TimersAreRegisteredMovedClearedAndTakenOnce()
    {
        var processId = Guid.NewGuid();
        // The last argument decides whether an existing timer of the same name is kept: the second
        // call with false moves Remind from At(0) to At(10), and the third with true leaves it at
        // At(10) instead of At(20).
        await _provider.RegisterTimerAsync(processId, processId, "Remind", At(0), null, false);
        await _provider.RegisterTimerAsync(processId, processId, "Remind", At(10), null, false);
        await _provider.RegisterTimerAsync(processId, processId, "Remind", At(20), null, true);
        await _provider.RegisterTimerAsync(processId, processId, "Expire", At(5), "tenant", true);
        await _provider.RegisterTimerAsync(processId, processId, "Drop", At(6), null, false);

        // Timers come back ordered by next execution time: Expire at 5, Drop at 6, Remind at 10.
        Assert.Equal(new[] { ("Expire", At(5)), ("Drop", At(6)), ("Remind", At(10)) },
            (await _provider.GetTimersForProcessAsync(processId)).Select(t => (t.Name, t.NextExecutionDateTime)));

        // The listed names are the timers that stay; Drop is removed, so only Expire and Remind
        // remain, both past due, and they are returned in time order 5 then 10.
        await _provider.ClearTimersAsync(processId, new List<string> { "Expire", "Remind" });
        var due = (await _provider.GetTopTimersToExecuteAsync(10_000)).Where(t => t.ProcessId == processId).ToList();
        Assert.Equal(new[] { "Expire", "Remind" }, due.Select(t => t.Name));

        // The first call marks the timer ignored and reports one row; the second finds it already
        // taken and reports zero, so a timer is handed out once.
        Assert.Equal(1, await _provider.SetTimerIgnoreAsync(due[0].TimerId));
        Assert.Equal(0, await _provider.SetTimerIgnoreAsync(due[0].TimerId));
        // Only the ignored Expire counts as inactive, so Remind is the one timer left.
        await _provider.DeleteInactiveTimersByProcessIdAsync(processId);
        Assert.Equal(new[] { "Remind" }, (await _provider.GetTimersForProcessAsync(processId)).Select(t => t.Name));
    }

    [Fact]
    public async Task RuntimeRecordChangesOnlyWithItsCurrentLock()
    {
        var runtimeId = Guid.NewGuid().ToString();
        var created = await _provider.CreateWorkflowRuntimeAsync(runtimeId, RuntimeStatus.Alive);
        // A second record with the same runtime id is refused with the same exception used for a
        // failed status change.
        await Assert.ThrowsAsync<ImpossibleToSetRuntimeStatusException>(() => _provider.CreateWorkflowRuntimeAsync(runtimeId, RuntimeStatus.Alive));

        var restoring = await _provider.UpdateWorkflowRuntimeStatusAsync(created, RuntimeStatus.Restore);
        Assert.Equal(RuntimeStatus.Restore, restoring.Status);
        // Every status update issues a new lock, and the stored record carries the new one.
        Assert.NotEqual(created.Lock, restoring.Lock);
        Assert.Equal(restoring.Lock, (await _provider.GetWorkflowRuntimeModelAsync(runtimeId)).Lock);

        // The stale lock from the first record no longer matches, so the update is refused and the
        // status stays Restore.
        await Assert.ThrowsAsync<ImpossibleToSetRuntimeStatusException>(() => _provider.UpdateWorkflowRuntimeStatusAsync(created, RuntimeStatus.Dead));
        Assert.Equal(RuntimeStatus.Restore, (await _provider.GetWorkflowRuntimeModelAsync(runtimeId)).Status);
    }

    /// <summary>
    /// Its properties are stored inside the serialized value, which lets sorting reach into the
    /// value by property name.
    /// </summary>
    private sealed class Setting
    {
        public string Title { get; set; }

        public int Level { get; set; }
    }

    [Fact]
    public async Task GlobalParametersAreReplacedSortedByAPropertyOfTheValuePagedPerTenantAndDeleted()
    {
        var type = "Type" + Guid.NewGuid().ToString("N");
        await _provider.SaveGlobalParameterAsync(type, "b", new Setting { Title = "Zed", Level = 0 });
        // Saving the same type and name again replaces the value, so b reads back with Level 1.
        await _provider.SaveGlobalParameterAsync(type, "b", new Setting { Title = "Zed", Level = 1 });
        await _provider.SaveGlobalParameterAsync(type, "a", new Setting { Title = "Mid", Level = 2 });
        await _provider.SaveGlobalParameterAsync(type, "c", new Setting { Title = "Ann", Level = 3 });

        Assert.Equal(1, (await _provider.LoadGlobalParameterAsync<Setting>(type, "b")).Level);
        // Without a sorting the values come in name order a, b, c, giving levels 2, 1, 3.
        Assert.Equal(new[] { 2, 1, 3 }, (await _provider.LoadGlobalParametersAsync<Setting>(type)).Select(s => s.Level));
        // Sorting by Title orders Ann, Mid, Zed, which gives levels 3, 2, 1.
        Assert.Equal(new[] { 3, 2, 1 }, (await _provider.LoadGlobalParametersAsync<Setting>(type, Sorting.Create("Title"))).Select(s => s.Level));

        var api = _runtime.GetTenantGlobalParameterApi("tenant-" + Guid.NewGuid().ToString("N"));
        foreach (var (name, level) in new[] { ("x", 1), ("y", 2), ("z", 3) })
            await api.SaveAsync(type, name, new Setting { Title = name, Level = level });
        // Page 2 with page size 2 of x, y, z holds only z, while Count reports all three matching
        // values.
        var page = await api.LoadWithPagingAsync<Setting>(type, Paging.Create(2, 2));
        Assert.Equal((3, "z"), (page.Count, Assert.Single(page.Data).Title));
        // The tenant API does not see a that was saved without a tenant.
        Assert.Null(await api.LoadAsync<Setting>(type, "a"));

        await _provider.DeleteGlobalParametersAsync(type, "a");
        // Name sorts by the parameter's name column, since Setting has no Name; titles are mapped
        // back to names to check b precedes c.
        Assert.Equal(new[] { "b", "c" }, (await _provider.LoadGlobalParametersAsync<Setting>(type, Sorting.Create("Name"))).Select(s => s.Title == "Zed" ? "b" : "c"));
        await _provider.DeleteGlobalParametersAsync(type);
        Assert.Empty(await _provider.LoadGlobalParametersAsync<Setting>(type));
        // Deleting every value of the type without a tenant leaves the tenant's three values in
        // place.
        Assert.Equal(3, (await api.LoadValuesAsync<Setting>(type)).Count);
    }

    [Fact]
    public async Task TagsAreSetInTheListAndTheSchemeTextAndFoundByAnyOfThem()
    {
        var tenant = "tenant-" + Guid.NewGuid().ToString("N");
        var (red, blue, none) = (NewCode(), NewCode(), NewCode());
        await SaveDesignerSchemeAsync(red, tenant, tags: new List<string> { "red" });
        await SaveDesignerSchemeAsync(blue, tenant, tags: new List<string> { "blue" });
        await SaveDesignerSchemeAsync(none, tenant);

        // The padded tag is trimmed and red already exists, so the result has red and warm once
        // each.
        await _provider.AddSchemeTagsAsync(red, tenant, new[] { " warm ", "red" });
        Assert.Equal(new[] { "red", "warm" }, (await _provider.GetSchemesAsync()).Single(s => s.Code == red).Tags);
        // The tags are also written into the stored scheme text as a comma-separated attribute.
        Assert.Equal("red,warm", (await _provider.GetSchemeAsync(red, tenant)).Attribute("Tags")!.Value);

        // A scheme matches when it has any requested tag: blue by blue and red by warm, while none
        // has no tags; codes come back in ordinal order.
        Assert.Equal(new[] { blue, red }.OrderBy(c => c, StringComparer.Ordinal), await _runtime.GetSchemeCodesAsync(tenant, new List<string> { "blue", "warm" }));
        // The schemes were saved under a tenant, so a search without a tenant finds nothing.
        Assert.Empty(await _provider.SearchSchemesByTagsAsync(null, new[] { "red" }));
        await Assert.ThrowsAsync<SchemeNotFoundException>(() => _provider.AddSchemeTagsAsync(red, null, new[] { "a" }));
    }

    [Fact]
    public async Task InliningCodesAreTheInlinableSchemesAndTheSchemesThatInlineACode()
    {
        var tenant = "tenant-" + Guid.NewGuid().ToString("N");
        var (part, user, other) = (NewCode(), NewCode(), NewCode());
        await SaveDesignerSchemeAsync(part, tenant, canBeInlined: true);
        await SaveDesignerSchemeAsync(user, tenant, inlined: new List<string> { part, other });
        // Inlines a code that only starts with user's code, to show that matching is by exact
        // code.
        await SaveDesignerSchemeAsync(other, tenant, canBeInlined: true, inlined: new List<string> { user + "x" });

        // These are the schemes saved as inlinable, in ordinal order, whatever they inline
        // themselves.
        Assert.Equal(new[] { part, other }.OrderBy(c => c, StringComparer.Ordinal), await _provider.GetInlinedSchemeCodesAsync(tenant));
        // Only user lists part among its inlined codes.
        Assert.Equal(new[] { user }, await _provider.GetRelatedByInliningSchemeCodesAsync(part, tenant));
        // No scheme inlines user: other's entry user + x does not match, so matching is by exact
        // code rather than by prefix.
        Assert.Empty(await _provider.GetRelatedByInliningSchemeCodesAsync(user, tenant));
    }

    [Fact]
    public async Task AssignmentIsCreatedFilteredChangedAndDeleted()
    {
        var processId = Guid.NewGuid();
        var review = Assignment("Review", true);
        await _provider.CreateAssignmentAsync(processId, review);
        await _provider.CreateAssignmentAsync(processId, Assignment("Sign", false));

        // The second argument of each filter condition inverts it: false keeps matches, and the
        // CodeEquals with true further down finds Review by excluding Sign.
        var stored = Assert.Single(await _provider.GetAssignmentsAsync(new AssignmentFilter().ProcessIdEqual(processId, false).CodeEquals("Review", false)));
        // A new assignment starts in the Created state, not deleted, with the executor and
        // deadline it was created with.
        Assert.Equal((review.Id, "Created", "boss", false, At(60)), (stored.AssignmentId, stored.StatusState, stored.Executor, stored.IsDeleted, stored.DeadlineToComplete));
        Assert.Equal(new[] { "deputy" }, stored.Observers);

        stored.IsDeleted = true;
        // Marking as deleted is an update of a flag; the row stays and is still found by the
        // negated code filter below.
        await _provider.UpdateAssignmentAsync(stored);
        Assert.Equal("Sign", Assert.Single(await _provider.GetAssignmentsAsync(new AssignmentFilter().ProcessIdEqual(processId, false).IsDeleted(false))).AssignmentCode);
        Assert.Equal("Review", Assert.Single(await _provider.GetAssignmentsAsync(new AssignmentFilter().ProcessIdEqual(processId, false).CodeEquals("Sign", true))).AssignmentCode);

        await _provider.DeleteAssignmentAsync(review.Id);
        // After the real delete only Sign remains, and sorting with first-page paging returns it
        // alone.
        Assert.Equal(new[] { "Sign" }, (await _provider.GetAssignmentsAsync(new AssignmentFilter().ProcessIdEqual(processId, false),
            new List<Sorting> { Sorting.Create("AssignmentCode", SortDirection.Desc) }, Paging.Create(1, 5))).Select(a => a.AssignmentCode));
    }

    /// <summary>
    /// Both test assignments share executor, observer and a deadline at At(60), so only code and
    /// activity differ.
    /// </summary>
    private static AssignmentCreationForm Assignment(string code, bool active) => new()
    {
        Id = Guid.NewGuid(),
        AssignmentCode = code,
        Name = code,
        Executor = "boss",
        Observers = new List<string> { "deputy" },
        Tags = new List<string>(),
        IsActive = active,
        DeadlineToComplete = At(60)
    };

    [Fact]
    public async Task FormVersionsAreCreatedUpdatedWithTheLockAndDeleted()
    {
        var name = "form-" + Guid.NewGuid();

        // The first form of a name starts at version 1 under the tenant t1.
        var first = await _provider.CreateNewFormIfNotExistsAsync(name, "{v1}", "t1");
        Assert.Equal((1, "{v1}"), (first.Version, first.Definition));
        // A form that already exists is returned unchanged, version 1, and the new definition is
        // ignored.
        Assert.Equal(1, (await _provider.CreateNewFormIfNotExistsAsync(name, "{other}", "t1")).Version);
        // A new version with no third argument takes the next number, 2.
        Assert.Equal(2, (await _provider.CreateNewFormVersionAsync(name, "{v2}", null, "t1")).Version);
        // Forms belong to their tenant, so the lookup without one finds nothing.
        Assert.Null(await _provider.GetFormAsync(name));
        // Passing 2 as the third argument is refused, and no further version is made.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _provider.CreateNewFormVersionAsync(name, "{again}", 2, "t1"));

        // Updating version 2 with lock 0 changes one row and moves the lock, so repeating the same
        // lock fails next.
        Assert.Equal(1, await _provider.UpdateFormAsync(name, 2, 0, "{v2b}", "t1"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _provider.UpdateFormAsync(name, 2, 0, "{stale}", "t1"));
        // A null version reads the latest form, which is the updated version 2.
        Assert.Equal("{v2b}", (await _provider.GetFormAsync(name, null, "t1")).Definition);

        await _provider.DeleteFormVersionAsync(name, 2, "t1");
        // Deleting a version leaves the other versions and the form's name in place; deleting the
        // form removes all versions.
        Assert.Equal(new[] { 1 }, await _provider.GetFormVersionsAsync(name, "t1"));
        Assert.Contains(name, await _provider.GetFormNamesAsync("t1"));
        await _provider.DeleteFormAsync(name, "t1");
        Assert.Empty(await _provider.GetFormVersionsAsync(name, "t1"));
    }
}
