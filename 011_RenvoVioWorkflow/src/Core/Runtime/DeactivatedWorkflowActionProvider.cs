/*
 * Routes every call of the action-provider contract to one of two providers: the one passed in, or
 * a private empty provider that names no actions or conditions and fails any attempt to run one.
 * The choice is left to a Deactivated wrapper, built once in the constructor from both providers
 * and the getDisabled callback. Every member reads the wrapper's Value anew through
 * CurrentWorkflowActionProvider. No other state is kept here, so the class adds nothing to the
 * calls it forwards.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Utils;

namespace RenvoVio.Workflow.Core.Runtime
{
    public class DeactivatedWorkflowActionProvider : IWorkflowActionProvider
    {
        /// <summary>
        /// Set once in the constructor and never replaced; it holds the real provider, the shared
        /// empty one and the switch callback.
        /// </summary>
        private readonly Deactivated<IWorkflowActionProvider> _deactivatedWorkflowActionProvider;

        /// <summary>
        /// Read on each access rather than cached, so each forwarded call uses whatever Value the
        /// wrapper gives at that moment.
        /// </summary>
        private IWorkflowActionProvider CurrentWorkflowActionProvider => _deactivatedWorkflowActionProvider.Value;

        /// <summary>
        /// When switched off, the provider lists no actions or conditions, so the runtime never
        /// asks it to run one; a direct call to run one throws.
        /// </summary>
        public DeactivatedWorkflowActionProvider(IWorkflowActionProvider activatedWorkflowActionProvider, Func<bool> getDisabled)
        {
            // The empty side is the shared static instance, so every wrapper made by this class
            // uses the same object.
            _deactivatedWorkflowActionProvider = new Deactivated<IWorkflowActionProvider>(
                activatedWorkflowActionProvider, EmptyWorkflowActionProvider.Value, getDisabled);
        }

        /// <summary>
        /// Each member makes its own read of the current provider, so an IsActionAsync check and
        /// the execute call after it can be served by different sides if the switch changes between
        /// them.
        /// </summary>
        public void ExecuteAction(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter)
        {
            CurrentWorkflowActionProvider.ExecuteAction(name, processInstance, runtime, actionParameter);
        }

        /// <summary>
        /// The token is passed through unchanged; the empty side ignores it and returns an already
        /// faulted task.
        /// </summary>
        public Task ExecuteActionAsync(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter, CancellationToken token)
        {
            return CurrentWorkflowActionProvider.ExecuteActionAsync(name, processInstance, runtime, actionParameter, token);
        }

        public bool ExecuteCondition(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter)
        {
            return CurrentWorkflowActionProvider.ExecuteCondition(name, processInstance, runtime, actionParameter);
        }

        public Task<bool> ExecuteConditionAsync(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter, CancellationToken token)
        {
            return CurrentWorkflowActionProvider.ExecuteConditionAsync(name, processInstance, runtime, actionParameter, token);
        }

        public bool IsActionAsync(string name, string schemeCode = null)
        {
            return CurrentWorkflowActionProvider.IsActionAsync(name, schemeCode);
        }

        public bool IsConditionAsync(string name, string schemeCode = null)
        {
            return CurrentWorkflowActionProvider.IsConditionAsync(name, schemeCode);
        }

        public List<string> GetActions(string schemeCode, NamesSearchType namesSearchType)
        {
            return CurrentWorkflowActionProvider.GetActions(schemeCode, namesSearchType);
        }

        public List<string> GetConditions(string schemeCode, NamesSearchType namesSearchType)
        {
            return CurrentWorkflowActionProvider.GetConditions(schemeCode, namesSearchType);
        }

        /// <summary>
        /// The switched-off side: no actions or conditions, and running one throws.
        /// </summary>
        private sealed class EmptyWorkflowActionProvider : IWorkflowActionProvider
        {
            /// <summary>
            /// One shared instance; the class has no fields, so sharing it between wrappers changes
            /// nothing.
            /// </summary>
            internal static readonly EmptyWorkflowActionProvider Value = new EmptyWorkflowActionProvider();

            public void ExecuteAction(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter)
            {
                // The sync forms throw at the call itself.
                throw Deactivated("Action", name);
            }

            public Task ExecuteActionAsync(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter, CancellationToken token)
            {
                // The async forms do not throw here; they return a faulted task, so the exception
                // appears only when the caller awaits it.
                return Task.FromException(Deactivated("Action", name));
            }

            public bool ExecuteCondition(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter)
            {
                throw Deactivated("Condition", name);
            }

            public Task<bool> ExecuteConditionAsync(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter, CancellationToken token)
            {
                return Task.FromException<bool>(Deactivated("Condition", name));
            }

            public bool IsActionAsync(string name, string schemeCode = null)
            {
                // False for any name and scheme, so a caller that checks first picks the sync
                // ExecuteAction, which also throws.
                return false;
            }

            public bool IsConditionAsync(string name, string schemeCode = null)
            {
                return false;
            }

            public List<string> GetActions(string schemeCode, NamesSearchType namesSearchType)
            {
                // A new empty list on every call, so a caller that adds to it affects no other
                // caller.
                return new List<string>();
            }

            public List<string> GetConditions(string schemeCode, NamesSearchType namesSearchType)
            {
                return new List<string>();
            }

            private static InvalidOperationException Deactivated(string kind, string name)
            {
                // For example, kind Action and name Approve give the message "Action Approve is
                // not available: its provider is deactivated."
                return new InvalidOperationException($"{kind} {name} is not available: its provider is deactivated.");
            }
        }
    }
}
