/*
 * Combines rule providers so a workflow sees one rule set per scheme. GetRules unions rule names
 * from all providers in registration order, with duplicates removed. Check, GetIdentities and
 * their async forms first ask IsCheckAsync or IsGetIdentitiesAsync, which answer from the newest
 * provider listing the rule. They throw when the requested mode differs from that answer, and
 * otherwise delegate to the first provider, newest first, that lists the rule in the matching
 * mode. A rule that no provider lists makes these calls throw NotImplementedException.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Runtime
{
    public class AggregatingRuleProvider : BaseAggregatingProvider<IWorkflowRuleProvider>, IWorkflowRuleProvider
    {
        public List<string> GetRules(string schemeCode, NamesSearchType namesSearchType)
        {
            var result = new List<string>();
            
            foreach(var provider in GetProviders(schemeCode))
            {
                result.AddRange(provider.GetRules(schemeCode, namesSearchType));
            }
            
            // Distinct keeps the first occurrence, so a rule listed by several providers appears
            // once, at the position of the oldest registration listing it, since GetProviders is
            // not reversed.
            return result.Distinct().ToList();
        }

        public bool Check(ProcessInstance processInstance, WorkflowRuntime runtime, string identityId, string ruleName,
            string parameter)
        {
            var schemeCode = processInstance.ProcessScheme.GetSchemeCodeForActionCall();
            // The mode is fixed before delegating: if the newest provider listing the rule marks
            // it async, this sync call throws even when an older provider could check
            // synchronously. An unknown rule throws inside IsCheckAsync.
            if(IsCheckAsync(ruleName, schemeCode))
                throw new System.NotImplementedException($"Sync Check for rule {ruleName} is not implemented for scheme {schemeCode}");
            
            foreach (IWorkflowRuleProvider workflowRuleProvider in GetOrderedProviders(schemeCode))
            {
                // Each provider's full rule list is fetched again with NamesSearchType.All.
                // Because the mode check used the same newest-first walk, the first match here is
                // the provider whose flag was just tested.
                if (workflowRuleProvider.GetRules(schemeCode, NamesSearchType.All).Contains(ruleName))
                {
                    if (!workflowRuleProvider.IsCheckAsync(ruleName, schemeCode))
                    {
                        return workflowRuleProvider.Check(processInstance, runtime, identityId, ruleName,
                            parameter);
                    }
                }
            }
            
            throw new System.NotImplementedException($"Sync Check for rule {ruleName} is not implemented for scheme {schemeCode}");
        }

        /// <summary>
        /// This is the async counterpart of Check: the newest provider listing the rule must mark
        /// it async, and its CheckAsync is awaited with the token without resuming on the captured
        /// context.
        /// </summary>
        public virtual async System.Threading.Tasks.Task<bool> CheckAsync(ProcessInstance processInstance,
            WorkflowRuntime runtime, string identityId, string ruleName, string parameter, CancellationToken token)
        {
           var schemeCode = processInstance.ProcessScheme.GetSchemeCodeForActionCall();
            if(!IsCheckAsync(ruleName, schemeCode))
                throw new System.NotImplementedException($"Async Check for rule {ruleName} is not implemented for scheme {schemeCode}");

            foreach (IWorkflowRuleProvider workflowRuleProvider in GetOrderedProviders(schemeCode))
            {
                if (workflowRuleProvider.GetRules(schemeCode, NamesSearchType.All).Contains(ruleName))
                {
                    if (workflowRuleProvider.IsCheckAsync(ruleName, schemeCode))
                    {
                        return await workflowRuleProvider.CheckAsync(processInstance, runtime, identityId, ruleName,
                            parameter, token).ConfigureAwait(false);
                    }
                }
            }
            
            throw new System.NotImplementedException($"Async Check for rule {ruleName} is not implemented for scheme {schemeCode}");
        }

        public IEnumerable<string> GetIdentities(ProcessInstance processInstance, WorkflowRuntime runtime, string ruleName,
            string parameter)
        {
            var schemeCode = processInstance.ProcessScheme.GetSchemeCodeForActionCall();
            // As in Check, the newest provider listing the rule sets the mode, so a rule it marks
            // async cannot be resolved here even if an older provider offers a sync GetIdentities.
            if(IsGetIdentitiesAsync(ruleName, schemeCode))
                throw new System.NotImplementedException($"Sync GetIdentities for rule {ruleName} is not implemented for scheme {schemeCode}");
            
            foreach (IWorkflowRuleProvider workflowRuleProvider in GetOrderedProviders(schemeCode))
            {
                if (workflowRuleProvider.GetRules(schemeCode, NamesSearchType.All).Contains(ruleName))
                {
                    if (!workflowRuleProvider.IsGetIdentitiesAsync(ruleName, schemeCode))
                    {
                        return workflowRuleProvider.GetIdentities(processInstance, runtime, ruleName,
                            parameter);
                    }
                }
            }
            
            throw new System.NotImplementedException($"Sync GetIdentities for rule {ruleName} is not implemented for scheme {schemeCode}");
        }
        
       public virtual async System.Threading.Tasks.Task<IEnumerable<string>> GetIdentitiesAsync(ProcessInstance processInstance, WorkflowRuntime runtime, 
            string ruleName, string parameter, CancellationToken token)
        {
            var schemeCode = processInstance.ProcessScheme.GetSchemeCodeForActionCall();
            // The chosen provider's identities are returned as produced, without merging or
            // removing duplicates across providers.
            if(!IsGetIdentitiesAsync(ruleName, schemeCode))
                throw new System.NotImplementedException($"Async GetIdentities for rule {ruleName} is not implemented for scheme {schemeCode}");

            var all = GetOrderedProviders(schemeCode);
            foreach (IWorkflowRuleProvider workflowRuleProvider in all)
            {
                if (workflowRuleProvider.GetRules(schemeCode, NamesSearchType.All).Contains(ruleName))
                {
                    if (workflowRuleProvider.IsGetIdentitiesAsync(ruleName, schemeCode))
                    {
                        return await workflowRuleProvider.GetIdentitiesAsync(processInstance, runtime, ruleName, parameter, token).ConfigureAwait(false);
                    }
                }
            }
            throw new System.NotImplementedException($"Async GetIdentities with name {ruleName} is not implemented for scheme {schemeCode}");
        }

        /// <summary>
        /// Only the first provider, newest first, that lists the rule decides the answer. For
        /// example, A (sync) registered before C (async), both listing the rule, gives true.
        /// </summary>
        public bool IsCheckAsync(string ruleName, string schemeCode)
        {
            foreach (IWorkflowRuleProvider workflowRuleProvider in GetOrderedProviders(schemeCode))
                if (workflowRuleProvider.GetRules(schemeCode, NamesSearchType.All).Contains(ruleName))
                    return workflowRuleProvider.IsCheckAsync(ruleName, schemeCode);

            throw new System.NotImplementedException($"Rule with name {ruleName} is not implemented for scheme {schemeCode}");
        }

        /// <summary>
        /// This applies the same newest-first rule as IsCheckAsync to the identities flag. A rule
        /// absent from every provider throws instead of returning false.
        /// </summary>
        public bool IsGetIdentitiesAsync(string ruleName, string schemeCode)
        {
            foreach (IWorkflowRuleProvider workflowRuleProvider in GetOrderedProviders(schemeCode))
                if (workflowRuleProvider.GetRules(schemeCode, NamesSearchType.All).Contains(ruleName))
                    return workflowRuleProvider.IsGetIdentitiesAsync(ruleName, schemeCode);

            throw new System.NotImplementedException($"Rule with name {ruleName} is not implemented for scheme {schemeCode}");
        }
    }
}
