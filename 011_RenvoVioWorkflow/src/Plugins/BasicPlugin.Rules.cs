/*
 * Registers and implements this plugin's asynchronous rules. Each rule comes as a pair: a boolean
 * check for one identity and a method that lists every matching identity. The check variants get
 * their answer by testing whether the identity appears in the list that the same source returns.
 * The synchronous init methods add nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenvoVio.Workflow.Core.Generator;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Plugins.BasicsPlugin;
using RenvoVio.Workflow.Plugins.CustomWorkflowProviders;

namespace RenvoVio.Workflow.Plugins
{
    public partial class BasicPlugin : WorkflowPluginWithRuleProvider<ActionsBasicPlugin, ActionsAsyncBasicPlugin, ConditionsBasicPlugin, ConditionsAsyncBasicPlugin, RulesBasicPlugin, RulesAsyncBasicPlugin>
    {
        /// <summary>
        /// Override this method to indicate the parameter CodeActions.DeleteSubprocesses  
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatDeleteSubprocesses()
        {
            // An empty list means the action declares no parameters unless a subclass overrides
            // this.
            return new List<CodeActionParameterDefinition>();
        }

        protected virtual void InitialRulesCheck()
        {
        }

        protected virtual void InitialRulesCheckAsync()
        {
            // The check table's delegate type selects the overloads that take identityId and
            // return bool; the same method names at 44 resolve to the list-returning overloads.
            RulesCheckAsync.Add(RulesAsyncBasicPlugin.Approver, ApproverCheckAsync);
            RulesCheckAsync.Add(RulesAsyncBasicPlugin.Predefined, PredefinedCheckAsync);
        }

        protected virtual void InitialRulesGetIdentities()
        {
        }

        protected virtual void InitialRulesGetIdentitiesAsync()
        {
            RulesGetIdentitiesAsync.Add(RulesAsyncBasicPlugin.Approver, ApproverCheckAsync);
            RulesGetIdentitiesAsync.Add(RulesAsyncBasicPlugin.Predefined, PredefinedCheckAsync);
        }

        public virtual async Task<bool> ApproverCheckAsync(ProcessInstance processInstance, WorkflowRuntime runtime, string identityId, string ruleName, string parameter, CancellationToken token)
        {
            // A null approver list gives false through the == true comparison. For example,
            // approvers ["a","b"] with identityId "b" gives true. If RuleGetApprovers faults,
            // reading x.Result rethrows the fault wrapped in an AggregateException.
            return await RuleGetApprovers(processInstance).ContinueWith(x => x.Result?.Contains(identityId) == true).ConfigureAwait(false);
        }

        public virtual async Task<bool> PredefinedCheckAsync(ProcessInstance processInstance, WorkflowRuntime runtime, string identityId, string ruleName, string parameter, CancellationToken token)
        {
            // ruleName, token and the rest are ignored; parameter is forwarded unchanged.
            return await CheckPredefinedActorAsync(processInstance, runtime, parameter, identityId).ConfigureAwait(false);
        }
        
        public virtual async Task<bool> CheckRoleCheckAsync(ProcessInstance processInstance, WorkflowRuntime runtime, string identityId, string ruleName, string parameter, CancellationToken token)
        {
            // parameter goes in as the first argument of UsersInRoleAsync, so each rule parameter
            // selects which set of users is checked.
            return await UsersInRoleAsync(parameter, processInstance).ContinueWith(x => x.Result?.Contains(identityId) == true).ConfigureAwait(false);
        }

        public virtual async Task<IEnumerable<string>> ApproverCheckAsync(ProcessInstance processInstance, WorkflowRuntime runtime, string ruleName, string parameter, CancellationToken token)
        {
            // Returns the approver list unchanged, so callers may receive null.
            return await RuleGetApprovers(processInstance).ContinueWith(x => x.Result).ConfigureAwait(false);
        }

        public virtual async Task<IEnumerable<string>> PredefinedCheckAsync(ProcessInstance processInstance, WorkflowRuntime runtime, string ruleName, string parameter, CancellationToken token)
        {
            return await GetPredefinedIdentitiesAsync(processInstance, runtime, parameter).ConfigureAwait(false);
        }
        
        public virtual async Task<IEnumerable<string>> CheckRoleCheckAsync(ProcessInstance processInstance, WorkflowRuntime runtime, string ruleName, string parameter, CancellationToken token)
        {
            return await UsersInRoleAsync(parameter, processInstance).ContinueWith(x => x.Result).ConfigureAwait(false);
        }

        /// <summary>
        /// Bundles a Name and Value with a Persist flag.
        /// </summary>
        public sealed class ParameterInObject
        {
            public bool Persist { get; set; }
            public string Value { get; set; }
            public string Name { get; set; }
        }
    }
}
