/*
 * Lets a rule provider be switched off at run time without changing its callers. A Deactivated
 * wrapper, built from the given provider, a private empty provider and the getDisabled callback,
 * supplies the provider that each member forwards to. The empty side reports no rule names and
 * says every rule is sync. Checking a rule or asking for its identities on that side fails with an
 * InvalidOperationException. CurrentWorkflowRuleProvider is read afresh on every call, so the
 * wrapper's Value is consulted per call.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Utils;

namespace RenvoVio.Workflow.Core.Runtime
{
    public class DeactivatedWorkflowRuleProvider : IWorkflowRuleProvider
    {
        /// <summary>
        /// Set once in the constructor; the class has no other state.
        /// </summary>
        private readonly Deactivated<IWorkflowRuleProvider> _deactivatedWorkflowRuleProvider;

        /// <summary>
        /// Not cached: each forwarded call reads the wrapper's Value again.
        /// </summary>
        private IWorkflowRuleProvider CurrentWorkflowRuleProvider => _deactivatedWorkflowRuleProvider.Value;

        /// <summary>
        /// When switched off, the provider lists no rules, so the runtime never asks it to check
        /// one; a direct call to a check throws.
        /// </summary>
        public DeactivatedWorkflowRuleProvider(IWorkflowRuleProvider activatedWorkflowRuleProvider, Func<bool> getDisabled)
        {
            // The static empty instance is shared by every wrapper this class creates.
            _deactivatedWorkflowRuleProvider = new Deactivated<IWorkflowRuleProvider>(
                activatedWorkflowRuleProvider, EmptyWorkflowRuleProvider.Value, getDisabled);
        }

        public List<string> GetRules(string schemeCode, NamesSearchType namesSearchType)
        {
            return CurrentWorkflowRuleProvider.GetRules(schemeCode, namesSearchType);
        }

        /// <summary>
        /// If the switch changes between IsCheckAsync and this call, the two may be answered by
        /// different providers, since each reads the current one separately.
        /// </summary>
        public bool Check(ProcessInstance processInstance, WorkflowRuntime runtime, string identityId, string ruleName, string parameter)
        {
            return CurrentWorkflowRuleProvider.Check(processInstance, runtime, identityId, ruleName, parameter);
        }

        public Task<bool> CheckAsync(ProcessInstance processInstance, WorkflowRuntime runtime, string identityId, string ruleName, string parameter, CancellationToken token)
        {
            return CurrentWorkflowRuleProvider.CheckAsync(processInstance, runtime, identityId, ruleName, parameter, token);
        }

        /// <summary>
        /// On the empty side this throws too, rather than returning no identities.
        /// </summary>
        public IEnumerable<string> GetIdentities(ProcessInstance processInstance, WorkflowRuntime runtime, string ruleName, string parameter)
        {
            return CurrentWorkflowRuleProvider.GetIdentities(processInstance, runtime, ruleName, parameter);
        }

        public Task<IEnumerable<string>> GetIdentitiesAsync(ProcessInstance processInstance, WorkflowRuntime runtime, string ruleName, string parameter, CancellationToken token)
        {
            return CurrentWorkflowRuleProvider.GetIdentitiesAsync(processInstance, runtime, ruleName, parameter, token);
        }

        public bool IsCheckAsync(string ruleName, string schemeCode)
        {
            return CurrentWorkflowRuleProvider.IsCheckAsync(ruleName, schemeCode);
        }

        public bool IsGetIdentitiesAsync(string ruleName, string schemeCode)
        {
            return CurrentWorkflowRuleProvider.IsGetIdentitiesAsync(ruleName, schemeCode);
        }

        /// <summary>
        /// The switched-off side: no rules, and every rule call throws.
        /// </summary>
        private sealed class EmptyWorkflowRuleProvider : IWorkflowRuleProvider
        {
            internal static readonly EmptyWorkflowRuleProvider Value = new EmptyWorkflowRuleProvider();

            /// <summary>
            /// A new list per call, so a caller that fills it leaves other callers unaffected.
            /// </summary>
            public List<string> GetRules(string schemeCode, NamesSearchType namesSearchType)
            {
                return new List<string>();
            }

            public bool Check(ProcessInstance processInstance, WorkflowRuntime runtime, string identityId, string ruleName, string parameter)
            {
                throw Deactivated(ruleName);
            }

            /// <summary>
            /// A faulted task instead of a throw: the caller sees the exception only on await. The
            /// token is not used.
            /// </summary>
            public Task<bool> CheckAsync(ProcessInstance processInstance, WorkflowRuntime runtime, string identityId, string ruleName, string parameter, CancellationToken token)
            {
                return Task.FromException<bool>(Deactivated(ruleName));
            }

            /// <summary>
            /// Throws, unlike GetRules, which gives an empty list.
            /// </summary>
            public IEnumerable<string> GetIdentities(ProcessInstance processInstance, WorkflowRuntime runtime, string ruleName, string parameter)
            {
                throw Deactivated(ruleName);
            }

            public Task<IEnumerable<string>> GetIdentitiesAsync(ProcessInstance processInstance, WorkflowRuntime runtime, string ruleName, string parameter, CancellationToken token)
            {
                return Task.FromException<IEnumerable<string>>(Deactivated(ruleName));
            }

            public bool IsCheckAsync(string ruleName, string schemeCode)
            {
                // False for every rule, so a caller that checks first takes the sync Check, which
                // throws as well.
                return false;
            }

            public bool IsGetIdentitiesAsync(string ruleName, string schemeCode)
            {
                return false;
            }

            private static InvalidOperationException Deactivated(string ruleName)
            {
                // For example, rule Manager gives "Rule Manager is not available: its provider is
                // deactivated."
                return new InvalidOperationException($"Rule {ruleName} is not available: its provider is deactivated.");
            }
        }
    }
}
