/*
 * Tests the PostgreSQL provider's scheme storage the way a runtime with an XML workflow builder
 * uses it. This covers designer schemes saved by code and tenant, process schemes generated or
 * saved from them, tags kept both in a list and in the scheme text, and typed global parameters.
 * The constructor binds one provider to its runtime. Tests write through the provider, the builder
 * or the tenant parameter API, then read back through the provider. Every test makes its own
 * codes, tenants and parameter types from Guid.NewGuid, so rows left by other tests in the shared
 * fixture cannot change its results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using Xunit;

namespace RenvoVio.Workflow.PostgreSQL.Tests;

/// <summary>
/// Designer and process schemes, tags, inlining and global parameters, written and read through
/// the provider as the runtime and its builder call it.
/// </summary>
public class SchemePersistenceTests : IClassFixture<PostgresFixture>
{
    private readonly PostgreSQLProvider _provider;
    private readonly WorkflowRuntime _runtime;

    public SchemePersistenceTests(PostgresFixture fixture)
    {
        _provider = fixture.CreateProvider();
        _runtime = new WorkflowRuntime(Guid.NewGuid())
            .WithPersistenceProvider(_provider)
            .WithBuilder(new WorkflowBuilder<XElement>(_provider, new XmlWorkflowParser(), _provider));
        // Init binds the provider to the runtime. Tag changes need that binding, as the unbound
        // provider below shows.
        _provider.Init(_runtime);
    }

    /// <summary>
    /// The N format leaves out hyphens, so the code holds only letters and digits.
    /// </summary>
    private static string NewCode() => "Scheme" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Two activities are joined by one transition, Finish, fired automatically under an Always
    /// condition. The Tags attribute is written only when tags are given.
    /// </summary>
    private static string SchemeText(string code, string tags = null) =>
        $"<Process Name=\"{code}\"{(tags == null ? string.Empty : $" Tags=\"{tags}\"")}><Activities>" +
        "<Activity Name=\"Draft\" State=\"Draft\" IsInitial=\"true\" /><Activity Name=\"Done\" State=\"Done\" IsFinal=\"true\" />" +
        "</Activities><Transitions><Transition Name=\"Finish\" From=\"Draft\" To=\"Done\" Classifier=\"Direct\"><Triggers><Trigger Type=\"Auto\" /></Triggers>" +
        "<Conditions><Condition Type=\"Always\" /></Conditions></Transition></Transitions></Process>";

    /// <summary>
    /// Saves a designer scheme by code. Null lists become empty, and the scheme text gets no Tags
    /// attribute.
    /// </summary>
    private Task SaveDesignerSchemeAsync(string code, string tenantId = null, bool canBeInlined = false, List<string> inlined = null, List<string> tags = null) =>
        _provider.SaveSchemeAsync(code, canBeInlined, inlined ?? new List<string>(), SchemeText(code), tags ?? new List<string>(), tenantId);

    /// <summary>
    /// Each call gets a new id. A root scheme has no allowed activities or starting transition. A
    /// subprocess scheme, marked by a root id, allows Draft and starts from Finish.
    /// </summary>
    private static SchemeDefinition<XElement> Definition(string code, Guid? rootSchemeId = null, string rootSchemeCode = null, string tenantId = null) =>
        new(Guid.NewGuid(), rootSchemeId, code, rootSchemeCode, XElement.Parse(SchemeText(code)), false,
            rootSchemeId == null ? null : new List<string> { "Draft" }, rootSchemeId == null ? null : "Finish", tenantId);

    #region Process schemes

    [Fact]
    public async Task BuilderStoresOneProcessSchemeOfTheDesignerSchemeAndFindsItByIdCodeAndProcess()
    {
        var code = NewCode();
        await SaveDesignerSchemeAsync(code);

        // Two processes of the same code share one process scheme generated from the designer
        // scheme. Only the first is inserted, so only it can be looked up by process id.
        var process = await _runtime.Builder.CreateNewProcessAsync(Guid.NewGuid(), code, null);
        var again = await _runtime.Builder.CreateNewProcessAsync(Guid.NewGuid(), code, null);
        await _provider.InitializeProcessAsync(process);

        Assert.Equal(process.SchemeId, again.SchemeId);
        var byId = await _provider.GetProcessSchemeBySchemeIdAsync(process.SchemeId);
        var byProcess = await _provider.GetProcessSchemeByProcessIdAsync(process.ProcessId);
        // The third argument, true, skips obsolete schemes, which the obsolete test below relies
        // on.
        var byCode = await _provider.GetProcessSchemeWithParametersAsync(code, null, true, null);
        Assert.All(new[] { byId, byProcess, byCode }, s => Assert.Equal((process.SchemeId, code, false), (s.Id, s.SchemeCode, s.IsObsolete)));
        // The stored scheme keeps the designer XML, with Draft as its first activity.
        Assert.Equal("Draft", byProcess.Scheme.Element("Activities")!.Elements().First().Attribute("Name")!.Value);
    }

    [Fact]
    public async Task SavingAVersionOfAStoredCodeReturnsTheStoredOneAndKeepsSubprocessSchemesApart()
    {
        var code = NewCode();
        // Saving a definition for a code that is already stored returns the stored scheme and its
        // id, not the new one. Another tenant and a subprocess under the root each get their own
        // scheme.
        var root = await _provider.SaveSchemeAsync(Definition(code));
        var sameCode = await _provider.SaveSchemeAsync(Definition(code));
        var otherTenant = await _provider.SaveSchemeAsync(Definition(code, tenantId: "tenant-a"));
        var subprocess = await _provider.SaveSchemeAsync(Definition(code + "_Finish", root.Id, code));

        Assert.Equal(root.Id, sameCode.Id);
        Assert.NotEqual(root.Id, otherTenant.Id);
        var storedSubprocess = await _provider.GetProcessSchemeWithParametersAsync(code + "_Finish", root.Id, false, null);
        Assert.Equal((subprocess.Id, root.Id, code, "Finish"), (storedSubprocess.Id, storedSubprocess.RootSchemeId, storedSubprocess.RootSchemeCode, storedSubprocess.StartingTransition));
        Assert.Equal(new[] { "Draft" }, storedSubprocess.AllowedActivities);
        // A subprocess scheme is found only together with its root scheme id.
        await Assert.ThrowsAsync<SchemeNotFoundException>(() => _provider.GetProcessSchemeWithParametersAsync(code + "_Finish", null, false, null));
    }

    [Fact]
    public async Task ObsoleteSchemesOfTheCodeAndItsSubprocessesAreSkippedAndReplacedByANewVersion()
    {
        var code = NewCode();
        var root = await _provider.SaveSchemeAsync(Definition(code));
        var subprocess = await _provider.SaveSchemeAsync(Definition(code + "_Finish", root.Id, code));
        var otherTenant = await _provider.SaveSchemeAsync(Definition(code, tenantId: "tenant-b"));

        // Marks the null tenant's scheme for this code, and its subprocess scheme, as obsolete.
        // tenant-b's version stays current.
        await _provider.SetSchemeIsObsoleteAsync(code, null);

        await Assert.ThrowsAsync<SchemeNotFoundException>(() => _provider.GetProcessSchemeWithParametersAsync(code, null, true, null));
        Assert.True((await _provider.GetProcessSchemeWithParametersAsync(code, null, false, null)).IsObsolete);
        Assert.True((await _provider.GetProcessSchemeBySchemeIdAsync(subprocess.Id)).IsObsolete);
        Assert.False((await _provider.GetProcessSchemeBySchemeIdAsync(otherTenant.Id)).IsObsolete);

        // Once the old version is obsolete, saving the code stores a new version under the new id.
        // That version is the one found when obsolete schemes are skipped.
        var next = await _provider.SaveSchemeAsync(Definition(code));
        Assert.NotEqual(root.Id, next.Id);
        Assert.Equal(next.Id, (await _provider.GetProcessSchemeWithParametersAsync(code, null, true, null)).Id);
    }

    [Fact]
    public async Task UpsertReplacesTheProcessSchemeWithTheSameId()
    {
        var code = NewCode();
        var scheme = Definition(code);
        await _provider.UpsertSchemeAsync(scheme);
        // Same id, with new text and the obsolete flag set. Unlike SaveSchemeAsync, upsert
        // overwrites the stored row.
        await _provider.UpsertSchemeAsync(new SchemeDefinition<XElement>(scheme.Id, null, code, null, XElement.Parse(SchemeText(code, "changed")), true, null, null, null));

        var stored = await _provider.GetProcessSchemeBySchemeIdAsync(scheme.Id);
        Assert.True(stored.IsObsolete);
        Assert.Equal("changed", stored.Scheme.Attribute("Tags")!.Value);
    }

    [Fact]
    public async Task MissingSchemesAndProcessesThrow()
    {
        var processWithoutScheme = Guid.NewGuid();

        await Assert.ThrowsAsync<SchemeNotFoundException>(() => _provider.GetProcessSchemeBySchemeIdAsync(Guid.NewGuid()));
        // A process with no stored row throws ProcessNotFoundException; an unknown code throws
        // SchemeNotFoundException.
        await Assert.ThrowsAsync<ProcessNotFoundException>(() => _provider.GetProcessSchemeByProcessIdAsync(processWithoutScheme));
        await Assert.ThrowsAsync<SchemeNotFoundException>(() => _provider.GetSchemeAsync(NewCode(), null));
        await Assert.ThrowsAsync<SchemeNotFoundException>(() => _provider.GenerateAsync(NewCode()));
    }

    #endregion

    #region Designer schemes

    [Fact]
    public async Task DesignerSchemeIsReplacedByCodeAndReadOnlyInItsTenant()
    {
        var code = NewCode();
        var tenant = "tenant-" + Guid.NewGuid().ToString("N");
        await SaveDesignerSchemeAsync(code, tenant);
        // Saving the code again in the same tenant replaces it: the text now carries Tags b,a and
        // CanBeInlined is true. The tag list ' b', 'a', '' is stored trimmed, without the empty
        // entry and sorted, as a then b.
        await _provider.SaveSchemeAsync(code, true, new List<string>(), SchemeText(code, "b,a"), new List<string> { " b", "a", "" }, tenant);

        Assert.Equal("b,a", (await _provider.GenerateAsync(code, tenant)).Attribute("Tags")!.Value);
        Assert.Equal(new[] { code }, await _provider.GetSchemeCodesAsync(tenant));
        // The scheme is visible only under its tenant; the null tenant finds nothing for this
        // code.
        await Assert.ThrowsAsync<SchemeNotFoundException>(() => _provider.GetSchemeAsync(code, null));
        Assert.DoesNotContain(code, await _provider.GetSchemeCodesAsync(null));

        var item = (await _provider.GetSchemesAsync()).Single(s => s.Code == code);
        Assert.True(item.CanBeInlined);
        Assert.Equal(new[] { "a", "b" }, item.Tags);
        Assert.Empty(item.InlinedSchemes);
    }

    [Fact]
    public async Task InliningCodesAreTheInlinableSchemesAndTheSchemesThatInlineACode()
    {
        var tenant = "tenant-" + Guid.NewGuid().ToString("N");
        var (part, user, other) = (NewCode(), NewCode(), NewCode());
        // part and other may be inlined, and user inlines both. other lists user plus x, which is
        // not a stored code.
        await SaveDesignerSchemeAsync(part, tenant, canBeInlined: true);
        await SaveDesignerSchemeAsync(user, tenant, inlined: new List<string> { part, other });
        await SaveDesignerSchemeAsync(other, tenant, canBeInlined: true, inlined: new List<string> { user + "x" });

        // Returns the tenant's inlinable codes in ordinal order.
        Assert.Equal(new[] { part, other }.OrderBy(c => c, StringComparer.Ordinal), await _provider.GetInlinedSchemeCodesAsync(tenant));
        // user is the only scheme that lists part among its inlined codes. No scheme lists user,
        // and nothing is found under the null tenant.
        Assert.Equal(new[] { user }, await _provider.GetRelatedByInliningSchemeCodesAsync(part, tenant));
        Assert.Empty(await _provider.GetRelatedByInliningSchemeCodesAsync(part, null));
        Assert.Empty(await _provider.GetRelatedByInliningSchemeCodesAsync(user, tenant));
    }

    #endregion

    #region Tags

    [Fact]
    public async Task TagsAreAddedRemovedAndSetInTheListAndInTheSchemeText()
    {
        var code = NewCode();
        await SaveDesignerSchemeAsync(code, tags: new List<string> { "start" });

        // The builder trims ' alpha ' and keeps the existing start only once; the stored list
        // comes back sorted.
        await _runtime.Builder.AddSchemeTagsAsync(code, new[] { "zeta", " alpha ", "start" });
        Assert.Equal(new[] { "alpha", "start", "zeta" }, await TagsOfAsync(code));

        await _runtime.Builder.RemoveSchemeTagsAsync(code, new[] { "start" });
        Assert.Equal(new[] { "alpha", "zeta" }, await TagsOfAsync(code));

        // SetSchemeTagsAsync replaces the whole set, both in the list and in the Tags attribute of
        // the scheme text.
        await _provider.SetSchemeTagsAsync(code, new[] { "only" });
        Assert.Equal(new[] { "only" }, await TagsOfAsync(code));
        Assert.Equal("only", (await _provider.GetSchemeAsync(code, null)).Attribute("Tags")!.Value);
    }

    [Fact]
    public async Task SearchFindsTheSchemesOfTheTenantWithAnyOfTheTags()
    {
        var tenant = "tenant-" + Guid.NewGuid().ToString("N");
        var (red, blue, none) = (NewCode(), NewCode(), NewCode());
        await SaveDesignerSchemeAsync(red, tenant, tags: new List<string> { "red", "warm" });
        await SaveDesignerSchemeAsync(blue, tenant, tags: new List<string> { "blue" });
        await SaveDesignerSchemeAsync(none, tenant);

        // A scheme matches if it has any of the tags. ' warm' is trimmed and matches red, none has
        // no tags, and results come back in ordinal order.
        Assert.Equal(new[] { blue, red }.OrderBy(c => c, StringComparer.Ordinal), await _runtime.GetSchemeCodesAsync(tenant, new List<string> { "blue", " warm" }));
        Assert.Empty(await _provider.SearchSchemesByTagsAsync(null, new[] { "red" }));
        // Searching the null tenant finds none of these schemes, and an empty tag list is rejected
        // with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => _provider.SearchSchemesByTagsAsync(tenant, Array.Empty<string>()));
    }

    [Fact]
    public async Task TagsOfAMissingSchemeOrWithoutARuntimeCannotBeChanged()
    {
        var code = NewCode();
        await SaveDesignerSchemeAsync(code);

        // An unknown code, or a stored code asked for under another tenant, throws
        // SchemeNotFoundException. A provider never bound with Init throws
        // ImpossibleToUpdateSchemeTagsException, and the stored tags stay empty.
        await Assert.ThrowsAsync<SchemeNotFoundException>(() => _provider.AddSchemeTagsAsync(NewCode(), null, new[] { "a" }));
        await Assert.ThrowsAsync<SchemeNotFoundException>(() => _provider.AddSchemeTagsAsync(code, "tenant-c", new[] { "a" }));
        await Assert.ThrowsAsync<ImpossibleToUpdateSchemeTagsException>(() => UnboundProvider().SetSchemeTagsAsync(code, new[] { "a" }));
        Assert.Empty(await TagsOfAsync(code));
    }

    /// <summary>
    /// Uses the same connection string and schema as the test provider, but Init is never called,
    /// so no runtime is attached.
    /// </summary>
    private PostgreSQLProvider UnboundProvider() =>
        new(new PersistenceProviderOptions(_provider.ConnectionString) { SchemaName = _provider.SchemaName });

    /// <summary>
    /// Checks that the tag list stored beside the scheme agrees with the Tags attribute of its text
    /// before returning the list.
    /// </summary>
    private async Task<string[]> TagsOfAsync(string code)
    {
        var item = (await _provider.GetSchemesAsync()).Single(s => s.Code == code);
        var textTags = TagHelper.FromTagString(XElement.Parse(item.Scheme).Attribute("Tags")?.Value);
        Assert.Equal(item.Tags, textTags);
        return item.Tags.ToArray();
    }

    #endregion

    #region Global parameters

    /// <summary>
    /// Stored as a global parameter value. Title is a property of the value, not a column, so
    /// sorting by it works on the stored value itself.
    /// </summary>
    private sealed class Setting
    {
        public string Title { get; set; }

        public int Level { get; set; }
    }

    [Fact]
    public async Task GlobalParameterIsSavedReplacedLoadedAndDeleted()
    {
        var type = "Type" + Guid.NewGuid().ToString("N");
        var changed = new DateTime(2024, 5, 6, 7, 8, 9);

        // Saving again under the same type and name replaces the value, so LastChange ends as
        // changed.
        await _provider.SaveGlobalParameterAsync(type, "LastChange", new DateTime(2000, 1, 1));
        await _provider.SaveGlobalParameterAsync(type, "LastChange", changed);
        await _provider.SaveGlobalParameterAsync(type, "Other", changed);

        Assert.Equal(changed, await _provider.LoadGlobalParameterAsync<DateTime>(type, "LastChange"));
        Assert.Equal(2, (await _provider.LoadGlobalParametersAsync<DateTime>(type)).Count);
        // A missing name loads as null for a class type. After the whole type is deleted, it loads
        // as default for DateTime.
        Assert.Null(await _provider.LoadGlobalParameterAsync<Setting>(type, "Missing"));

        await _provider.DeleteGlobalParametersAsync(type, "Other");
        Assert.Equal(new[] { changed }, await _provider.LoadGlobalParametersAsync<DateTime>(type));
        await _provider.DeleteGlobalParametersAsync(type);
        Assert.Equal(default, await _provider.LoadGlobalParameterAsync<DateTime>(type, "LastChange"));
    }

    [Fact]
    public async Task GlobalParametersAreSortedByAColumnOrByAPropertyOfTheValue()
    {
        var type = "Type" + Guid.NewGuid().ToString("N");
        // Names and levels run b=1, a=2, c=3, while titles run Zed, Mid, Ann, so each sort gives a
        // different order.
        await _provider.SaveGlobalParameterAsync(type, "b", new Setting { Title = "Zed", Level = 1 });
        await _provider.SaveGlobalParameterAsync(type, "a", new Setting { Title = "Mid", Level = 2 });
        await _provider.SaveGlobalParameterAsync(type, "c", new Setting { Title = "Ann", Level = 3 });

        // By name ascending, a, b, c gives 2, 1, 3, and the lower-case name still matches the
        // column. By name descending, c, b, a gives 3, 1, 2. Title is not a column, so it sorts by
        // the value's property: Ann, Mid, Zed gives 3, 2, 1.
        Assert.Equal(new[] { 2, 1, 3 }, (await _provider.LoadGlobalParametersAsync<Setting>(type, Sorting.Create("name"))).Select(s => s.Level));
        Assert.Equal(new[] { 3, 1, 2 }, (await _provider.LoadGlobalParametersAsync<Setting>(type, Sorting.Create("Name", SortDirection.Desc))).Select(s => s.Level));
        Assert.Equal(new[] { 3, 2, 1 }, (await _provider.LoadGlobalParametersAsync<Setting>(type, Sorting.Create("Title"))).Select(s => s.Level));
    }

    [Fact]
    public async Task TenantParametersAreKeptApartAndLoadedWithNamesAndInPages()
    {
        var type = "Type" + Guid.NewGuid().ToString("N");
        var api = _runtime.GetTenantGlobalParameterApi("tenant-" + Guid.NewGuid().ToString("N"));
        // A global parameter of the same type; the tenant API neither sees it nor removes it.
        await _provider.SaveGlobalParameterAsync(type, "shared", new Setting { Title = "global" });
        foreach (var (name, level) in new[] { ("x", 1), ("y", 2), ("z", 3) })
            await api.SaveAsync(type, name, new Setting { Title = name, Level = level });
        // Saving y again replaces its value, so three parameters remain.
        await api.SaveAsync(type, "y", new Setting { Title = "y", Level = 20 });

        Assert.Equal(20, (await api.LoadAsync<Setting>(type, "y")).Level);
        Assert.Null(await api.LoadAsync<Setting>(type, "shared"));
        Assert.Equal(new[] { "global" }, (await _provider.LoadGlobalParametersAsync<Setting>(type)).Select(s => s.Title));
        // Names come back ordered x, y, z. Descending by name gives z, y, x, whose levels are 3,
        // 20, 1.
        Assert.Equal(new[] { ("x", 1), ("y", 20), ("z", 3) }, (await api.LoadWithNamesAsync<Setting>(type)).Select(p => (p.Key, p.Value.Level)));
        Assert.Equal(new[] { 3, 20, 1 }, (await api.LoadValuesAsync<Setting>(type, Sorting.Create("Name", SortDirection.Desc))).Select(s => s.Level));

        // The second page of two holds only z, while Count is the total of three.
        var page = await api.LoadWithPagingAsync<Setting>(type, Paging.Create(2, 2));
        Assert.Equal(3, page.Count);
        Assert.Equal(new[] { "z" }, page.Data.Select(s => s.Title));

        await api.DeleteAsync(type, "x");
        Assert.Equal(new[] { "y", "z" }, (await api.LoadWithNamesAsync<Setting>(type)).Keys);
        // Deleting the type through the tenant API clears only the tenant's parameters; the global
        // shared one remains.
        await api.DeleteAsync(type);
        Assert.Empty(await api.LoadValuesAsync<Setting>(type));
        Assert.Single(await _provider.LoadGlobalParametersAsync<Setting>(type));
    }

    #endregion
}
