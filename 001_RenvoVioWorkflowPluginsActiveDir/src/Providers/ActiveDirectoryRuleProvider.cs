/*
 * Provides one workflow rule, "ActiveDirectoryGroup", whose parameter holds a group and its source
 * encoded as RuleParameterFormatter produces. Check decodes the parameter and asks
 * IActiveDirectoryMethods whether the identity belongs to that group. GetIdentities lists the
 * group's members by name. Only the synchronous methods are implemented.
 */
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Plugins.ActiveDirectoryPlugin.Providers
{
    public class ActiveDirectoryRuleProvider : IWorkflowRuleProvider
    {
        /// <summary>
        /// This string also triggers group autocomplete in
        /// ActiveDirectoryDesignerAutocompleteProvider.
        /// </summary>
        public const string ActiveDirectoryGroupRuleName = "ActiveDirectoryGroup";

        private readonly List<string> _rules = new List<string> { ActiveDirectoryGroupRuleName };

        private readonly IActiveDirectoryMethods _activeDirectoryMethods;

        public ActiveDirectoryRuleProvider(IActiveDirectoryMethods activeDirectoryMethods)
        {
            _activeDirectoryMethods = activeDirectoryMethods;
        }

        public List<string> GetRules(string schemeCode, NamesSearchType namesSearchType)
        {
            // Returns the field itself rather than a copy, ignoring schemeCode and
            // namesSearchType.
            return _rules;
        }

        public bool Check(ProcessInstance processInstance, WorkflowRuntime runtime, string identityId, string ruleName, string parameter)
        {
            // Any unknown rule name gives false, so the identity is simply not matched and no
            // exception is thrown.
            if (!_rules.Contains(ruleName))
            {
                return false;
            }

            var groupName = RuleParameterFormatter.GetGroupName(parameter);
            var sourceName = RuleParameterFormatter.GetSourceName(parameter);

            // The identityId is passed through as the user name to the membership check.
            return _activeDirectoryMethods.IsUserInGroup(identityId, groupName, sourceName);
        }

        public Task<bool> CheckAsync(ProcessInstance processInstance, WorkflowRuntime runtime, string identityId, string ruleName, string parameter, CancellationToken token)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Does not check ruleName. Any rule routed here is treated as a group rule. Distinct
        /// removes repeated user names from the result.
        /// </summary>
        public IEnumerable<string> GetIdentities(ProcessInstance processInstance, WorkflowRuntime runtime, string ruleName, string parameter)
        {
            var sourceName = RuleParameterFormatter.GetSourceName(parameter);
            var groupName = RuleParameterFormatter.GetGroupName(parameter);

            return _activeDirectoryMethods.GetAllUsersInGroup(groupName, sourceName).Select(u => u.Name).Distinct();
        }

        public Task<IEnumerable<string>> GetIdentitiesAsync(ProcessInstance processInstance, WorkflowRuntime runtime, string ruleName, string parameter, CancellationToken token)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Both Is*Async methods return false, which matches the async variants always throwing
        /// NotSupportedException.
        /// </summary>
        public bool IsCheckAsync(string ruleName, string schemeCode)
        {
            return false;
        }

        public bool IsGetIdentitiesAsync(string ruleName, string schemeCode)
        {
            return false;
        }
    }
}
