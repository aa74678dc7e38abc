/*
 * Extends the workflow action provider and the disable switch with exclusion, lookup by name and
 * validation for actions and conditions, each in sync and async form. Validation methods return a
 * bool plus a list of names, and take an optional withExceptions flag defaulting to false.
 */
using System.Collections.Generic;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Plugins.CustomWorkflowProviders
{
    public interface ICustomWorkflowActionProvider : IWorkflowActionProvider, IDisableProvider
    {
        void ExcludeAction_(string actionName, ExcludeRule excludeRule);
        void ExcludeCondition_(string conditionName, ExcludeRule excludeRule);
        void ExcludeActionAsync_(string actionName, ExcludeRule excludeRule);
        void ExcludeConditionAsync_(string conditionName, ExcludeRule excludeRule);
        /// <summary>
        /// These exclusion methods let the ExcludeRule default to null, and exist only for
        /// synchronous actions and conditions.
        /// </summary>
        void ExcludeAction(string actionName, ExcludeRule excludeRule = null);
        void ExcludeCondition(string conditionName, ExcludeRule excludeRule = null);

        bool HasInActions(string actionName);
        bool HasInActionsAsync(string actionAsyncName);
        bool HasInConditions(string conditionName);
        bool HasInConditionsAsync(string conditionAsyncName);
        bool ValidateActions(out List<string> actions, bool withExceptions = false);
        bool ValidateActionsAsync(out List<string> actionsAsync, bool withExceptions = false);
        bool ValidateConditions(out List<string> conditions, bool withExceptions = false);
        bool ValidateConditionsAsync(out List<string> conditionsAsync, bool withExceptions = false);
    }
}
