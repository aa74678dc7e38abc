/*
 * Registers rule providers and plugins on a runtime and checks the combined RuleProvider the
 * runtime exposes. A provider added without schemes applies to every scheme, and one added with
 * schemes applies only to them. A rule is answered by the provider that lists it, and the combined
 * provider refuses calls made the way that provider does not implement. A plugin that also
 * implements the rule-provider interface is registered in that role, unless its OnPluginAdd
 * throws.
 */
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Model.Builder;
using RenvoVio.Workflow.Core.Runtime;
using Xunit;

namespace RenvoVio.Workflow.Core.Tests;

public class RuntimeConfigurationTests
{
    // A rule provider as the engine's user supplies it: every rule admits only the identity named
    // after the provider, and lists that identity.
    private class NamedRules : IWorkflowRuleProvider
    {
        private readonly string _tag;
        private readonly string[] _rules;
        private readonly bool _async;

        /// <summary>
        /// The async flag decides how every rule of this provider may be called.
        /// </summary>
        public NamedRules(string tag, bool async, params string[] rules) => (_tag, _async, _rules) = (tag, async, rules);

        /// <summary>
        /// The same list is returned for any scheme and search type; which schemes see it depends
        /// only on how the provider is registered.
        /// </summary>
        public List<string> GetRules(string schemeCode, NamesSearchType namesSearchType) => _rules.ToList();
        public bool Check(ProcessInstance pi, WorkflowRuntime runtime, string identityId, string ruleName, string parameter) => identityId == _tag;
        public Task<bool> CheckAsync(ProcessInstance pi, WorkflowRuntime runtime, string identityId, string ruleName, string parameter, CancellationToken token) => Task.FromResult(identityId == _tag);
        public IEnumerable<string> GetIdentities(ProcessInstance pi, WorkflowRuntime runtime, string ruleName, string parameter) => new[] { _tag };
        public Task<IEnumerable<string>> GetIdentitiesAsync(ProcessInstance pi, WorkflowRuntime runtime, string ruleName, string parameter, CancellationToken token) => Task.FromResult<IEnumerable<string>>(new[] { _tag });
        /// <summary>
        /// Both checks return the same flag, so a rule is either only asynchronous or only
        /// synchronous.
        /// </summary>
        public bool IsCheckAsync(string ruleName, string schemeCode) => _async;
        public bool IsGetIdentitiesAsync(string ruleName, string schemeCode) => _async;
    }

    private class NotAPlugin { }

    private class RulesPlugin : NamedRules, IWorkflowPlugin
    {
        private readonly bool _refuse;
        /// <summary>
        /// As a provider it admits only the identity "Plugin" and lists the single rule
        /// "PluginRule".
        /// </summary>
        public RulesPlugin(bool refuse) : base("Plugin", false, "PluginRule") => _refuse = refuse;
        public List<(WorkflowRuntime Runtime, List<string> Schemes)> Added { get; } = new();
        public string Name => "Rules";
        public bool Disabled { get; set; }

        public void OnPluginAdd(WorkflowRuntime runtime, List<string> schemes = null)
        {
            // Throwing here stands for a plugin that refuses to be added.
            if (_refuse)
                throw new InvalidOperationException("no licence");
            Added.Add((runtime, schemes));
        }

        public Task OnRuntimeStartAsync(WorkflowRuntime runtime) => Task.CompletedTask;
    }

    private static ProcessInstance Instance(WorkflowRuntime runtime, string schemeCode) =>
        ProcessInstance.Create(runtime, Guid.NewGuid(), Guid.NewGuid(), ProcessDefinitionBuilder.Create(schemeCode).ProcessDefinition);

    [Fact]
    public void RuntimeAnswersRulesFromBothProviders()
    {
        var runtime = new WorkflowRuntime(Guid.NewGuid())
            .WithRuleProvider(new NamedRules("Global", false, "Author", "Shared"))
            .WithRuleProvider(new NamedRules("Doc", false, "Manager", "Shared"), new List<string> { "Doc" });
        var doc = Instance(runtime, "Doc");

        // The lists are merged with the global provider's rules first, and Shared appears only
        // once.
        Assert.Equal(new[] { "Author", "Shared", "Manager" }, runtime.RuleProvider.GetRules("Doc", NamesSearchType.All));
        Assert.Equal(new[] { "Author", "Shared" }, runtime.RuleProvider.GetRules("Invoice", NamesSearchType.All));

        Assert.True(runtime.RuleProvider.Check(doc, runtime, "Global", "Author", null));
        Assert.True(runtime.RuleProvider.Check(doc, runtime, "Doc", "Manager", null));
        // Manager belongs to the Doc provider, which admits only "Doc", so the global identity is
        // refused.
        Assert.False(runtime.RuleProvider.Check(doc, runtime, "Global", "Manager", null));
        Assert.Equal(new[] { "Doc" }, runtime.RuleProvider.GetIdentities(doc, runtime, "Manager", null));
        Assert.Equal(new[] { "Global" }, runtime.RuleProvider.GetIdentities(doc, runtime, "Author", null));
        // A rule both list is answered by the newest provider that applies to the scheme.
        Assert.Equal(new[] { "Doc" }, runtime.RuleProvider.GetIdentities(doc, runtime, "Shared", null));
        // For a scheme outside the Doc list only the global provider applies, so it answers
        // Shared.
        Assert.Equal(new[] { "Global" }, runtime.RuleProvider.GetIdentities(Instance(runtime, "Invoice"), runtime, "Shared", null));
    }

    [Fact]
    public void RuleIsOnlyCalledTheWayItsProviderImplementsIt()
    {
        var runtime = new WorkflowRuntime(Guid.NewGuid())
            .WithRuleProvider(new NamedRules("Sync", false, "Author"))
            .WithRuleProvider(new NamedRules("Async", true, "Remote"));
        var doc = Instance(runtime, "Doc");

        Assert.True(runtime.RuleProvider.IsCheckAsync("Remote", "Doc"));
        // Remote belongs to the async provider, so only the asynchronous check succeeds.
        Assert.True(runtime.RuleProvider.CheckAsync(doc, runtime, "Async", "Remote", null, CancellationToken.None).Result);
        Assert.Throws<NotImplementedException>(() => runtime.RuleProvider.Check(doc, runtime, "Async", "Remote", null));
        Assert.Throws<NotImplementedException>(() => runtime.RuleProvider.CheckAsync(doc, runtime, "Sync", "Author", null, CancellationToken.None).GetAwaiter().GetResult());
        // A rule no provider lists throws NotImplementedException instead of returning false.
        Assert.Throws<NotImplementedException>(() => runtime.RuleProvider.Check(doc, runtime, "Sync", "Unknown", null));
        Assert.Throws<NotImplementedException>(() => runtime.RuleProvider.GetIdentities(doc, runtime, "Unknown", null));
    }

    [Fact]
    public void PluginIsCalledAndRegisteredAsItsProviderRoles()
    {
        var runtime = new WorkflowRuntime(Guid.NewGuid());
        var plugin = new RulesPlugin(refuse: false);
        var schemes = new List<string> { "Doc" };

        // WithPlugin returns the runtime and passes OnPluginAdd the same scheme list instance.
        Assert.Same(runtime, runtime.WithPlugin(plugin, schemes));

        var added = Assert.Single(plugin.Added);
        Assert.Same(runtime, added.Runtime);
        Assert.Same(schemes, added.Schemes);
        Assert.Same(plugin, Assert.Single(runtime.Plugins));
        Assert.Same(plugin, runtime.GetPlugin<RulesPlugin>());
        Assert.Null(runtime.GetPlugin<NotAPlugin>());
        // The plugin's rules are limited to the schemes it was added with, so Invoice sees none.
        Assert.Equal(new[] { "PluginRule" }, runtime.RuleProvider.GetRules("Doc", NamesSearchType.All));
        Assert.Empty(runtime.RuleProvider.GetRules("Invoice", NamesSearchType.All));
        Assert.True(runtime.RuleProvider.Check(Instance(runtime, "Doc"), runtime, "Plugin", "PluginRule", null));
    }

    [Fact]
    public void RefusingPluginIsNotRegistered()
    {
        var runtime = new WorkflowRuntime(Guid.NewGuid());

        // The exception from OnPluginAdd reaches the caller, and nothing about the plugin is
        // registered.
        Assert.Throws<InvalidOperationException>(() => runtime.WithPlugin(new RulesPlugin(refuse: true)));

        Assert.Empty(runtime.Plugins);
        Assert.Null(runtime.GetPlugin<RulesPlugin>());
        Assert.Empty(runtime.RuleProvider.GetRules("Doc", NamesSearchType.All));
    }
}
