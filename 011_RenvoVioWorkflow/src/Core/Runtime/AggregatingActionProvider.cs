using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// Combines the action providers registered in the runtime, globally or per scheme. Actions and
    /// conditions are routed to the newest provider that lists the name.
    /// </summary>
    public class AggregatingActionProvider : BaseAggregatingProvider<IWorkflowActionProvider>, IWorkflowActionProvider
    {
        /// <summary>
        /// Walks providers oldest first, so Distinct keeps each name where the earliest provider
        /// listed it.
        /// </summary>
        public List<string> GetActions(string schemeCode, NamesSearchType namesSearchType)
        {
            var result = new List<string>();

            foreach (var provider in GetProviders(schemeCode))
            {
                result.AddRange(provider.GetActions(schemeCode, namesSearchType));
            }

            return result.Distinct().ToList();
        }

        /// <summary>
        /// Same order and de-duplication as GetActions.
        /// </summary>
        public List<string> GetConditions(string schemeCode, NamesSearchType namesSearchType)
        {
            var result = new List<string>();

            foreach (var provider in GetProviders(schemeCode))
            {
                result.AddRange(provider.GetConditions(schemeCode, namesSearchType));
            }

            return result.Distinct().ToList();
        }

        /// <summary>
        /// The newest provider listing the action decides sync versus async. If that provider is
        /// async, this throws even when an older one could execute synchronously.
        /// </summary>
        public void ExecuteAction(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter)
        {
            var schemeCode = processInstance.ProcessScheme.GetSchemeCodeForActionCall();
            // Also throws when no provider lists the action, because IsActionAsync throws in that
            // case.
            if (IsActionAsync(name, schemeCode))
                throw new System.NotImplementedException($"Sync Action {name} is not implemented for scheme {schemeCode}");

            foreach (var provider in GetOrderedProviders(schemeCode))
            {
                // Membership is tested against all names, whatever search type callers pass to
                // GetActions.
                if (provider.GetActions(schemeCode, NamesSearchType.All).Contains(name) && !provider.IsActionAsync(name, schemeCode))
                {
                    provider.ExecuteAction(name, processInstance, runtime, actionParameter);
                    return;
                }
            }

            throw new System.NotImplementedException($"Sync Action {name} is not implemented for scheme {schemeCode}");
        }

        /// <summary>
        /// Reverse of ExecuteAction: throws unless the newest provider listing the action is async,
        /// and only then awaits it.
        /// </summary>
        public async Task ExecuteActionAsync(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter,
            CancellationToken token)
        {
            var schemeCode = processInstance.ProcessScheme.GetSchemeCodeForActionCall();
            if (!IsActionAsync(name, schemeCode))
                throw new System.NotImplementedException($"Async Action {name} is not implemented for scheme {schemeCode}");

            foreach (var provider in GetOrderedProviders(schemeCode))
            {
                if (provider.GetActions(schemeCode, NamesSearchType.All).Contains(name) && provider.IsActionAsync(name, schemeCode))
                {
                    await provider.ExecuteActionAsync(name, processInstance, runtime, actionParameter, token).ConfigureAwait(false);
                    return;
                }
            }

            throw new System.NotImplementedException($"Async Action {name} is not implemented for scheme {schemeCode}");
        }

        /// <summary>
        /// Same selection as ExecuteAction, applied to the condition lists and flags.
        /// </summary>
        public bool ExecuteCondition(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter)
        {
            var schemeCode = processInstance.ProcessScheme.GetSchemeCodeForActionCall();
            if (IsConditionAsync(name, schemeCode))
                throw new System.NotImplementedException($"Sync Condition {name} is not implemented for scheme {schemeCode}");

            foreach (var provider in GetOrderedProviders(schemeCode))
            {
                if (provider.GetConditions(schemeCode, NamesSearchType.All).Contains(name) && !provider.IsConditionAsync(name, schemeCode))
                {
                    return provider.ExecuteCondition(name, processInstance, runtime, actionParameter);
                }
            }

            throw new System.NotImplementedException($"Sync Condition {name} is not implemented for scheme {schemeCode}");
        }

        public async Task<bool> ExecuteConditionAsync(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter,
            CancellationToken token)
        {
            var schemeCode = processInstance.ProcessScheme.GetSchemeCodeForActionCall();
            if (!IsConditionAsync(name, schemeCode))
                throw new System.NotImplementedException($"Async Condition {name} is not implemented for scheme {schemeCode}");

            foreach (var provider in GetOrderedProviders(schemeCode))
            {
                if (provider.GetConditions(schemeCode, NamesSearchType.All).Contains(name) && provider.IsConditionAsync(name, schemeCode))
                {
                    return await provider.ExecuteConditionAsync(name, processInstance, runtime, actionParameter, token).ConfigureAwait(false);
                }
            }

            throw new System.NotImplementedException($"Async Condition {name} is not implemented for scheme {schemeCode}");
        }

        /// <summary>
        /// Answers for the newest provider listing the action. An unknown action throws
        /// NotImplementedException instead of returning false.
        /// </summary>
        public bool IsActionAsync(string name, string schemeCode)
        {
            foreach (var provider in GetOrderedProviders(schemeCode))
                if (provider.GetActions(schemeCode, NamesSearchType.All).Contains(name))
                    return provider.IsActionAsync(name, schemeCode);

            throw new System.NotImplementedException($"Action with name {name} is not implemented for scheme {schemeCode}");
        }

        /// <summary>
        /// Same rule as IsActionAsync, applied to conditions.
        /// </summary>
        public bool IsConditionAsync(string name, string schemeCode)
        {
            foreach (var provider in GetOrderedProviders(schemeCode))
                if (provider.GetConditions(schemeCode, NamesSearchType.All).Contains(name))
                    return provider.IsConditionAsync(name, schemeCode);

            throw new System.NotImplementedException($"Condition with name {name} is not implemented for scheme {schemeCode}");
        }
    }
}
