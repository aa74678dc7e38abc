/*
 * Registers Active Directory rules, actions, designer parameter formats, autocomplete and custom
 * activities with a workflow runtime. The constructors chain down to one that takes an
 * IActiveDirectoryMethods. When sources are given, that object is chosen from the LDAP
 * implementation, and it is then shared by every provider. Each provider is wrapped in a
 * Deactivated type that receives a delegate reading Disabled, and the custom activity generator is
 * built from the wrapped action and format providers. OnPluginAdd checks the license before it
 * registers anything with the runtime.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Plugins;
using RenvoVio.Workflow.Plugins.ActiveDirectoryPlugin.Providers;

namespace RenvoVio.Workflow.Plugins.ActiveDirectoryPlugin
{
    public sealed class ActiveDirectoryPlugin : IWorkflowPlugin
    {
        /// <summary>
        /// Shared by all four providers and the activity generator; it is public, so code outside
        /// the plugin can use the same instance.
        /// </summary>
        public readonly IActiveDirectoryMethods ActiveDirectoryMethods;

        private readonly IWorkflowRuleProvider _ruleProvider;
        private readonly IWorkflowActionProvider _actionProvider;
        private readonly IDesignerParameterFormatProvider _designerParameterFormatProvider;
        private readonly IDesignerAutocompleteProvider _designerAutocompleteProvider;
        private readonly CustomActivityGenerator _customActivityGenerator;

        /// <summary>
        /// A single source is wrapped in a one-element list and handled like the list overload,
        /// with NovellLdap as the default implementation.
        /// </summary>
        public ActiveDirectoryPlugin(ActiveDirectorySource source, LdapImplementation ldapImplementation = LdapImplementation.NovellLdap) : this(new List<ActiveDirectorySource>(){source}, ldapImplementation)
        {
            
        }

        public ActiveDirectoryPlugin(List<ActiveDirectorySource> sources, LdapImplementation ldapImplementation = LdapImplementation.NovellLdap):this(GetDirectoryServicesMethods(sources, ldapImplementation))
        {
        }

        public Dictionary<string, string> PluginSettings { get; } = new Dictionary<string, string>();

        public ActiveDirectoryPlugin(IActiveDirectoryMethods activeDirectoryMethods)
        {
            ActiveDirectoryMethods = activeDirectoryMethods;
            var t1 = new ActiveDirectoryActionProvider(ActiveDirectoryMethods);
            // The lambda reads Disabled each time it is invoked rather than copying its value now,
            // so toggling Disabled after construction reaches the wrapper without rebuilding it.
            _actionProvider = new DeactivatedWorkflowActionProvider(t1, ()=>Disabled);

            var t2 = new ActiveDirectoryRuleProvider(ActiveDirectoryMethods);
            _ruleProvider = new DeactivatedWorkflowRuleProvider(t2, ()=>Disabled);

            var t3 = new ActiveDirectoryDesignerParameterFormatProvider(ActiveDirectoryMethods);
            _designerParameterFormatProvider = new DeactivatedDesignerParameterFormatProvider(t3, () => Disabled);

            var t4 = new ActiveDirectoryDesignerAutocompleteProvider(ActiveDirectoryMethods);
            _designerAutocompleteProvider = new DeactivatedDesignerAutocompleteProvider(t4, () => Disabled);
            // Built from the wrapped action and format providers rather than t1 and t3, plus its
            // own delegate reading Disabled.
            _customActivityGenerator = new CustomActivityGenerator(_actionProvider,  _designerParameterFormatProvider, () => Disabled);
        }
        
        private static IActiveDirectoryMethods GetDirectoryServicesMethods(List<ActiveDirectorySource> sources, LdapImplementation ldapImplementation)
        {
            // Any value outside the two handled members, such as an integer cast to the enum,
            // throws ArgumentOutOfRangeException before any provider is built.
            return ldapImplementation switch
            {
                LdapImplementation.DirectoryServices => new DirectoryServicesMethods(sources),
                LdapImplementation.NovellLdap => new NovellMethods(sources),
                _ => throw new ArgumentOutOfRangeException(nameof(ldapImplementation), ldapImplementation, null)
            };
        }
        
        public string Name => "ActiveDirectoryPlugin";
        public bool Disabled { get; set; }

        public void OnPluginAdd(WorkflowRuntime runtime, List<string> schemes = null)
        {
            // A null restrictions object and a restriction that is false both fail the != true
            // test, so registration goes ahead only when the license explicitly grants
            // ActiveDirectory.
            var limits = WorkflowRuntime.GetLicenseRestrictions();
            if(limits?.GetRestriction<bool>("ActiveDirectory") != true)
                throw new Exception("Your license doesn't include the Active Directory plugin");

            // Each provider is registered for the given schemes, and a null schemes is passed
            // through unchanged. Custom activities are generated here, once per call of
            // OnPluginAdd.
            runtime
                .WithRuleProvider(_ruleProvider, schemes)
                .WithActionProvider(_actionProvider,schemes)
                .WithDesignerParameterFormatProvider(_designerParameterFormatProvider, schemes)
                .WithDesignerAutocompleteProvider(_designerAutocompleteProvider, schemes)
                .WithCustomActivities(_customActivityGenerator.GenerateCustomActivities());
        }

        /// <summary>
        /// Nothing registered in OnPluginAdd is undone here; the task completes at once.
        /// </summary>
        public Task OnPluginRemoveAsync(WorkflowRuntime runtime)
        {
            return Task.CompletedTask;
        }

        public Task OnRuntimeStartAsync(WorkflowRuntime runtime)
        {
            return Task.CompletedTask;
        }
    }
}
