using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Plugins.CustomWorkflowProviders
{
    /// <summary>
    /// The base class for providers of actions and conditions. Each action or condition is an enum
    /// member registered in the dictionaries below with its delegate, its designer format and its
    /// description; names reach the engine as the enum member names.
    /// </summary>
    public abstract class WorkflowActionAndDesignerParameterFormatProvider<EnumActions, EnumActionsAsync, EnumConditions, EnumConditionsAsync>
        : ICustomWorkflowActionProvider, ICustomDesignerParameterFormatProvider, IWorkflowActionProvider, IDesignerParameterFormatProvider
        where EnumActions : struct
        where EnumActionsAsync : struct
        where EnumConditions : struct
        where EnumConditionsAsync : struct
    {
        /// <summary>
        /// Key under which an action parameter that is not a JSON object is kept whole. Passed as
        /// the default of GetParameterOrDefault, it stands for that raw text.
        /// </summary>
        protected const string ActionParameter = "ActionParameter";

        /// <summary>
        /// A disabled provider lists no actions, conditions or formats.
        /// </summary>
        public virtual bool Disabled { get; set; }

        #region Dictionaries

        /// <summary>
        /// Contains Actions implementation (IWorkflowActionProvider)
        /// </summary>
        protected Dictionary<EnumActions, ActionDelegate> Actions { get; } = new Dictionary<EnumActions, ActionDelegate>();

        /// <summary>
        /// Contains Async Actions implementation (IWorkflowActionProvider)
        /// </summary>
        protected Dictionary<EnumActionsAsync, ActionAsyncDelegate> ActionsAsync { get; } = new Dictionary<EnumActionsAsync, ActionAsyncDelegate>();

        /// <summary>
        /// Contains Conditions implementation (IWorkflowActionProvider)
        /// </summary>
        protected Dictionary<EnumConditions, ConditionDelegate> Conditions { get; } = new Dictionary<EnumConditions, ConditionDelegate>();

        /// <summary>
        /// Contains Async Conditions implementation (IWorkflowActionProvider)
        /// </summary>
        protected Dictionary<EnumConditionsAsync, ConditionAsyncDelegate> ConditionsAsync { get; } = new Dictionary<EnumConditionsAsync, ConditionAsyncDelegate>();

        /// <summary>
        /// Designer formats of Actions (IDesignerParameterFormatProvider). The function runs on
        /// every request, so a format can follow the current settings.
        /// </summary>
        protected Dictionary<EnumActions, Func<List<CodeActionParameterDefinition>>> ActionsFormats { get; } = new Dictionary<EnumActions, Func<List<CodeActionParameterDefinition>>>();

        /// <summary>
        /// Designer formats of Async Actions (IDesignerParameterFormatProvider)
        /// </summary>
        protected Dictionary<EnumActionsAsync, Func<List<CodeActionParameterDefinition>>> ActionsAsyncFormats { get; } = new Dictionary<EnumActionsAsync, Func<List<CodeActionParameterDefinition>>>();

        /// <summary>
        /// Designer formats of Conditions (IDesignerParameterFormatProvider)
        /// </summary>
        protected Dictionary<EnumConditions, Func<List<CodeActionParameterDefinition>>> ConditionsFormats { get; } = new Dictionary<EnumConditions, Func<List<CodeActionParameterDefinition>>>();

        /// <summary>
        /// Designer formats of Async Conditions (IDesignerParameterFormatProvider)
        /// </summary>
        protected Dictionary<EnumConditionsAsync, Func<List<CodeActionParameterDefinition>>> ConditionsAsyncFormats { get; } = new Dictionary<EnumConditionsAsync, Func<List<CodeActionParameterDefinition>>>();

        /// <summary>
        /// Descriptions of Actions, shown with their activities
        /// </summary>
        protected Dictionary<EnumActions, string> ActionsDescriptions { get; } = new Dictionary<EnumActions, string>();

        /// <summary>
        /// Descriptions of Async Actions, shown with their activities
        /// </summary>
        protected Dictionary<EnumActionsAsync, string> ActionsAsyncDescriptions { get; } = new Dictionary<EnumActionsAsync, string>();

        /// <summary>
        /// Descriptions of Conditions
        /// </summary>
        protected Dictionary<EnumConditions, string> ConditionsDescriptions { get; } = new Dictionary<EnumConditions, string>();

        /// <summary>
        /// Descriptions of Async Conditions
        /// </summary>
        protected Dictionary<EnumConditionsAsync, string> ConditionsAsyncDescriptions { get; } = new Dictionary<EnumConditionsAsync, string>();

        /// <summary>
        /// Designer form templates of Async Actions; an action without one uses the generated form.
        /// </summary>
        protected Dictionary<EnumActionsAsync, string> ActionsAsyncTemplates { get; } = new Dictionary<EnumActionsAsync, string>();

        /// <summary>
        /// Designer form templates of Async Conditions
        /// </summary>
        protected Dictionary<EnumConditionsAsync, string> ConditionsAsyncTemplates { get; } = new Dictionary<EnumConditionsAsync, string>();

        /// <summary>
        /// Actions to exclude
        /// </summary>
        protected Dictionary<EnumActions, ExcludeRule> ActionsExcludeRule { get; } = new Dictionary<EnumActions, ExcludeRule>();

        /// <summary>
        /// Async Actions to exclude
        /// </summary>
        protected Dictionary<EnumActionsAsync, ExcludeRule> ActionsAsyncExcludeRule { get; } = new Dictionary<EnumActionsAsync, ExcludeRule>();

        /// <summary>
        /// Conditions to exclude
        /// </summary>
        protected Dictionary<EnumConditions, ExcludeRule> ConditionsExcludeRule { get; } = new Dictionary<EnumConditions, ExcludeRule>();

        /// <summary>
        /// Async Conditions to exclude
        /// </summary>
        protected Dictionary<EnumConditionsAsync, ExcludeRule> ConditionsAsyncExcludeRule { get; } = new Dictionary<EnumConditionsAsync, ExcludeRule>();

        #endregion

        #region Names

        /// <summary>
        /// Implemented actions. All lists every one; NotExcluded leaves out those whose exclude
        /// rule currently returns true.
        /// </summary>
        protected virtual List<EnumActions> GetActions(NamesSearchType namesSearchType)
        {
            return GetNames(Actions, ActionsExcludeRule, namesSearchType);
        }

        /// <summary>
        /// Implemented async actions, with the same search types as GetActions.
        /// </summary>
        protected virtual List<EnumActionsAsync> GetActionsAsync(NamesSearchType namesSearchType)
        {
            return GetNames(ActionsAsync, ActionsAsyncExcludeRule, namesSearchType);
        }

        /// <summary>
        /// Implemented conditions, with the same search types as GetActions.
        /// </summary>
        protected virtual List<EnumConditions> GetConditions(NamesSearchType namesSearchType)
        {
            return GetNames(Conditions, ConditionsExcludeRule, namesSearchType);
        }

        /// <summary>
        /// Implemented async conditions, with the same search types as GetActions.
        /// </summary>
        protected virtual List<EnumConditionsAsync> GetConditionsAsync(NamesSearchType namesSearchType)
        {
            return GetNames(ConditionsAsync, ConditionsAsyncExcludeRule, namesSearchType);
        }

        private List<TEnum> GetNames<TEnum, TDelegate>(Dictionary<TEnum, TDelegate> implemented, Dictionary<TEnum, ExcludeRule> excludeRules, NamesSearchType namesSearchType)
            where TEnum : struct
        {
            if (Disabled)
                return new List<TEnum>();

            if (namesSearchType == NamesSearchType.All)
                return implemented.Keys.ToList();

            // Exclusion predicates run on every call, so a name can drop in and out of the list as
            // its predicate's result changes.
            return implemented.Keys.Except(excludeRules.Where(x => x.Value()).Select(x => x.Key)).ToList();
        }

        /// <summary>
        /// Names of actions and async actions for the scheme; async names come first and a name in
        /// both enums appears once. The scheme code does not change the list.
        /// </summary>
        public virtual List<string> GetActions(string schemeCode, NamesSearchType namesSearchType)
        {
            if (Disabled)
                return new List<string>();

            var actionsAsyncNames = HelperEnum.GetNames<EnumActionsAsync>(GetActionsAsync(namesSearchType));
            var actionsNames = HelperEnum.GetNames<EnumActions>(GetActions(namesSearchType));
            return actionsAsyncNames.Union(actionsNames).ToList();
        }

        /// <summary>
        /// Names of conditions and async conditions for the scheme, ordered as in GetActions.
        /// </summary>
        public virtual List<string> GetConditions(string schemeCode, NamesSearchType namesSearchType)
        {
            if (Disabled)
                return new List<string>();

            var conditionsAsyncNames = HelperEnum.GetNames<EnumConditionsAsync>(GetConditionsAsync(namesSearchType));
            var conditionsNames = HelperEnum.GetNames<EnumConditions>(GetConditions(namesSearchType));
            return conditionsAsyncNames.Union(conditionsNames).ToList();
        }

        /// <summary>
        /// True when the name is an implemented async action. A name implemented both ways counts as
        /// async. The scheme code does not affect the result.
        /// </summary>
        public virtual bool IsActionAsync(string name, string schemeCode = null)
        {
            return HelperEnum.TryGetValue<EnumActionsAsync>(name, out var actionAsync) && ActionsAsync.ContainsKey(actionAsync);
        }

        /// <summary>
        /// True when the name is an implemented async condition, by the same rule as IsActionAsync.
        /// </summary>
        public virtual bool IsConditionAsync(string name, string schemeCode = null)
        {
            return HelperEnum.TryGetValue<EnumConditionsAsync>(name, out var conditionAsync) && ConditionsAsync.ContainsKey(conditionAsync);
        }

        #endregion

        #region Execution

        /// <summary>
        /// Runs the sync action with the parameters read from the action parameter by
        /// ToParameters.
        /// </summary>
        public virtual void ExecuteAction(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter)
        {
            if (!HelperEnum.TryGetValue<EnumActions>(name, out var action) || !Actions.ContainsKey(action))
                throw new NotImplementedException($"Action with name {name} isn't implemented");

            Actions[action].Invoke(processInstance, runtime, ToParameters(actionParameter));
        }

        /// <summary>
        /// Runs the async action with the parameters read from the action parameter.
        /// </summary>
        public virtual async Task ExecuteActionAsync(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter, CancellationToken token)
        {
            if (!HelperEnum.TryGetValue<EnumActionsAsync>(name, out var actionAsync) || !ActionsAsync.ContainsKey(actionAsync))
                throw new NotImplementedException($"Async action with name {name} isn't implemented");

            await ActionsAsync[actionAsync].Invoke(processInstance, runtime, ToParameters(actionParameter), token).ConfigureAwait(false);
        }

        /// <summary>
        /// Evaluates the sync condition with the parameters read from the action parameter.
        /// </summary>
        public virtual bool ExecuteCondition(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter)
        {
            if (!HelperEnum.TryGetValue<EnumConditions>(name, out var condition) || !Conditions.ContainsKey(condition))
                throw new NotImplementedException($"Condition with name {name} isn't implemented");

            return Conditions[condition].Invoke(processInstance, runtime, ToParameters(actionParameter));
        }

        /// <summary>
        /// Evaluates the async condition with the parameters read from the action parameter.
        /// </summary>
        public virtual async Task<bool> ExecuteConditionAsync(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter, CancellationToken token)
        {
            if (!HelperEnum.TryGetValue<EnumConditionsAsync>(name, out var conditionAsync) || !ConditionsAsync.ContainsKey(conditionAsync))
                throw new NotImplementedException($"Async condition with name {name} isn't implemented");

            return await ConditionsAsync[conditionAsync].Invoke(processInstance, runtime, ToParameters(actionParameter), token).ConfigureAwait(false);
        }

        #endregion

        #region Parameters

        /// <summary>
        /// Reads an action parameter into named values, with keys compared without regard to case.
        /// A JSON object gives one entry per property: strings as they are, true/false in lower
        /// case, numbers in invariant culture, arrays and objects as JSON text. Any other non-empty
        /// text is kept whole under ActionParameter; null or blank text gives an empty dictionary.
        /// </summary>
        protected Dictionary<string, string> ToParameters(string actionParameter)
        {
            var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(actionParameter))
                return parameters;

            var trimmed = actionParameter.Trim();
            if (trimmed.StartsWith("{", StringComparison.Ordinal))
            {
                JObject json = null;
                try
                {
                    json = JObject.Parse(trimmed);
                }
                catch (JsonReaderException)
                {
                    // Text that only looks like JSON is an ordinary action parameter.
                }

                if (json != null)
                {
                    foreach (var property in json.Properties())
                    {
                        parameters[property.Name] = TokenToString(property.Value);
                    }

                    return parameters;
                }
            }

            parameters[ActionParameter] = actionParameter;
            return parameters;
        }

        private static string TokenToString(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                case JTokenType.String:
                    return token.Value<string>();
                case JTokenType.Boolean:
                    return token.Value<bool>() ? "true" : "false";
                case JTokenType.Object:
                case JTokenType.Array:
                    return token.ToString(Formatting.None);
                default:
                    return Convert.ToString(((JValue) token).Value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The value of a required parameter, named by the enum member. An absent parameter throws;
        /// an empty one is returned as it is.
        /// </summary>
        protected string GetParameter<TEnum>(Dictionary<string, string> parameters, TEnum key) where TEnum : struct
        {
            var name = HelperEnum.GetName(key);

            if (!TryGetParameter(parameters, name, out var value) || value == null)
                throw new ArgumentException($"Parameter {name} is required", name);

            return value;
        }

        /// <summary>
        /// The value of an optional parameter, or defaultValue when it is absent. With
        /// emptyAsDefault (the default) an empty value counts as absent; pass false where an
        /// empty value must reach the caller, e.g. to be rejected by a parse. A defaultValue of
        /// ActionParameter stands for the raw action parameter (null when there is none).
        /// </summary>
        protected string GetParameterOrDefault<TEnum>(Dictionary<string, string> parameters, TEnum key, string defaultValue = null, bool emptyAsDefault = true) where TEnum : struct
        {
            if (TryGetParameter(parameters, HelperEnum.GetName(key), out var value) && value != null &&
                !(emptyAsDefault && value.Length == 0))
                return value;

            if (defaultValue == ActionParameter)
                return TryGetParameter(parameters, ActionParameter, out var actionParameter) ? actionParameter : null;

            return defaultValue;
        }

        /// <summary>
        /// Exact key first, then the first key equal to it without regard to case, so parameters
        /// built elsewhere with case-sensitive keys are found too.
        /// </summary>
        private static bool TryGetParameter(Dictionary<string, string> parameters, string name, out string value)
        {
            value = null;
            if (parameters == null || name == null)
                return false;

            if (parameters.TryGetValue(name, out value))
                return true;

            foreach (var pair in parameters)
            {
                if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = pair.Value;
                    return true;
                }
            }

            return false;
        }

        #endregion

        #region IDesignerParameterFormatProvider implementation

        /// <summary>
        /// The designer format of an action or condition: the async one when the name is
        /// implemented as async, otherwise the sync one. Rules and unknown names give an empty list.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> GetFormat(CodeActionType type, string name, string schemeCode = null)
        {
            Func<List<CodeActionParameterDefinition>> format = null;

            if (!Disabled)
            {
                if (type == CodeActionType.Action)
                {
                    if (HelperEnum.TryGetValue<EnumActionsAsync>(name, out var actionAsync) && ActionsAsync.ContainsKey(actionAsync))
                        ActionsAsyncFormats.TryGetValue(actionAsync, out format);
                    else if (HelperEnum.TryGetValue<EnumActions>(name, out var action))
                        ActionsFormats.TryGetValue(action, out format);
                }
                else if (type == CodeActionType.Condition)
                {
                    if (HelperEnum.TryGetValue<EnumConditionsAsync>(name, out var conditionAsync) && ConditionsAsync.ContainsKey(conditionAsync))
                        ConditionsAsyncFormats.TryGetValue(conditionAsync, out format);
                    else if (HelperEnum.TryGetValue<EnumConditions>(name, out var condition))
                        ConditionsFormats.TryGetValue(condition, out format);
                }
            }

            return format?.Invoke() ?? new List<CodeActionParameterDefinition>();
        }

        #endregion

        #region ICustomWorkflowActionProvider implementation

        void ICustomWorkflowActionProvider.ExcludeAction_(string actionName, ExcludeRule excludeRule)
        {
            // The name only has to parse as EnumActions; the indexer replaces an earlier predicate.
            if (!HelperEnum.TryGetValue<EnumActions>(actionName, out var action))
                throw new NotImplementedException($"Action with name {actionName} isn't implemented");
            ActionsExcludeRule[action] = GetExcludeRule(excludeRule);
        }

        void ICustomWorkflowActionProvider.ExcludeCondition_(string conditionName, ExcludeRule excludeRule)
        {
            if (!HelperEnum.TryGetValue<EnumConditions>(conditionName, out var condition))
                throw new NotImplementedException($"Condition with name {conditionName} isn't implemented");
            ConditionsExcludeRule[condition] = GetExcludeRule(excludeRule);
        }

        void ICustomWorkflowActionProvider.ExcludeActionAsync_(string actionName, ExcludeRule excludeRule)
        {
            if (!HelperEnum.TryGetValue<EnumActionsAsync>(actionName, out var actionAsync))
                throw new NotImplementedException($"Action with name {actionName} isn't implemented");
            ActionsAsyncExcludeRule[actionAsync] = GetExcludeRule(excludeRule);
        }

        void ICustomWorkflowActionProvider.ExcludeConditionAsync_(string conditionName, ExcludeRule excludeRule)
        {
            if (!HelperEnum.TryGetValue<EnumConditionsAsync>(conditionName, out var conditionAsync))
                throw new NotImplementedException($"Condition with name {conditionName} isn't implemented");
            ConditionsAsyncExcludeRule[conditionAsync] = GetExcludeRule(excludeRule);
        }

        /// <summary>
        /// Excludes the action, sync and async alike; without a rule it is excluded for good.
        /// Throws for a name in neither enum, and on a disabled provider.
        /// </summary>
        public void ExcludeAction(string actionName, ExcludeRule excludeRule = null)
        {
            var customProvider = (ICustomWorkflowActionProvider) this;
            var hasInActions = customProvider.HasInActions(actionName);
            var hasInActionsAsync = customProvider.HasInActionsAsync(actionName);
            if (!hasInActions && !hasInActionsAsync)
                throw new NotImplementedException($"Action with name {actionName} isn't implemented");
            if (hasInActions)
                customProvider.ExcludeAction_(actionName, GetExcludeRule(excludeRule));
            if (hasInActionsAsync)
                customProvider.ExcludeActionAsync_(actionName, GetExcludeRule(excludeRule));
        }

        /// <summary>
        /// Excludes the condition, sync and async alike, as ExcludeAction does for actions.
        /// </summary>
        public void ExcludeCondition(string conditionName, ExcludeRule excludeRule = null)
        {
            var customProvider = (ICustomWorkflowActionProvider) this;
            var hasInConditions = customProvider.HasInConditions(conditionName);
            var hasInConditionsAsync = customProvider.HasInConditionsAsync(conditionName);
            if (!hasInConditions && !hasInConditionsAsync)
                throw new NotImplementedException($"Condition with name {conditionName} isn't implemented");
            if (hasInConditions)
                customProvider.ExcludeCondition_(conditionName, GetExcludeRule(excludeRule));
            if (hasInConditionsAsync)
                customProvider.ExcludeConditionAsync_(conditionName, GetExcludeRule(excludeRule));
        }

        private ExcludeRule GetExcludeRule(ExcludeRule excludeRule)
        {
            // A null predicate means the name is excluded unconditionally.
            return excludeRule ?? new ExcludeRule(() => true);
        }

        bool ICustomWorkflowActionProvider.HasInActions(string actionName)
        {
            // Always false while the provider is disabled.
            return !Disabled && HelperEnum.Contains(typeof(EnumActions), actionName);
        }

        bool ICustomWorkflowActionProvider.HasInActionsAsync(string actionAsyncName)
        {
            return !Disabled && HelperEnum.Contains(typeof(EnumActionsAsync), actionAsyncName);
        }

        bool ICustomWorkflowActionProvider.HasInConditions(string conditionName)
        {
            return !Disabled && HelperEnum.Contains(typeof(EnumConditions), conditionName);
        }

        bool ICustomWorkflowActionProvider.HasInConditionsAsync(string conditionAsyncName)
        {
            return !Disabled && HelperEnum.Contains(typeof(EnumConditionsAsync), conditionAsyncName);
        }

        /// <summary>
        /// Checks that every non-default member of the actions enum has a delegate; the out list
        /// names the missing ones.
        /// </summary>
        public bool ValidateActions(out List<string> actions, bool withExceptions = false)
        {
            return HelperEnum.ValidateEnumInDictionary(Actions, withExceptions, out actions);
        }

        public bool ValidateActionsAsync(out List<string> actionsAsync, bool withExceptions = false)
        {
            return HelperEnum.ValidateEnumInDictionary(ActionsAsync, withExceptions, out actionsAsync);
        }

        public bool ValidateConditions(out List<string> conditions, bool withExceptions = false)
        {
            return HelperEnum.ValidateEnumInDictionary(Conditions, withExceptions, out conditions);
        }

        public bool ValidateConditionsAsync(out List<string> conditionsAsync, bool withExceptions = false)
        {
            return HelperEnum.ValidateEnumInDictionary(ConditionsAsync, withExceptions, out conditionsAsync);
        }

        #endregion

        #region ICustomDesignerParameterFormatProvider implementation

        /// <summary>
        /// Checks that every non-default member of the actions enum has a format; the out list
        /// names the missing ones.
        /// </summary>
        public bool ValidateActionsFormats(out List<string> actions, bool withExceptions = false)
        {
            return HelperEnum.ValidateEnumInDictionary(ActionsFormats, withExceptions, out actions);
        }

        public bool ValidateActionsAsyncFormats(out List<string> actionsAsync, bool withExceptions = false)
        {
            return HelperEnum.ValidateEnumInDictionary(ActionsAsyncFormats, withExceptions, out actionsAsync);
        }

        public bool ValidateConditionsFormats(out List<string> conditions, bool withExceptions = false)
        {
            return HelperEnum.ValidateEnumInDictionary(ConditionsFormats, withExceptions, out conditions);
        }

        public bool ValidateConditionsAsyncFormats(out List<string> conditionsAsync, bool withExceptions = false)
        {
            return HelperEnum.ValidateEnumInDictionary(ConditionsAsyncFormats, withExceptions, out conditionsAsync);
        }

        #endregion
    }
}
