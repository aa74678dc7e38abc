/*
 * Extends the workflow rule provider with exclusion by rule name, sync and async membership
 * checks, and validation returning a bool plus a list of rule names. Only the plain ExcludeRule
 * method lets the rule argument default to null.
 */
using System.Collections.Generic;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Plugins.CustomWorkflowProviders
{
    public interface ICustomWorkflowRuleProvider : IWorkflowRuleProvider
    {
        void ExcludeRule_(string ruleName, ExcludeRule excludeRule);
        void ExcludeRuleAsync_(string ruleName, ExcludeRule excludeRule);
        void ExcludeRule(string ruleName, ExcludeRule excludeRule = null);


        bool HasInRule(string ruleName);
        bool HasInRuleAsync(string ruleName);


        bool ValidateRules(out List<string> rules, bool withExceptions = false);
        bool ValidateRulesAsync(out List<string> rulesAsync, bool withExceptions = false);
    }
}
