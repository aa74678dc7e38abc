using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Plugins.CustomWorkflowProviders
{
    /// <summary>
    /// The base class for custom WorkflowPlugin. Allows us to use in WorkflowRuntime different providers of rules.
    /// </summary>
    public abstract class WorkflowPluginWithRuleProvider<EnumActions, EnumActionsAsync, EnumConditions, EnumConditionsAsync, EnumRules, EnumRulesAsync> 
        : WorkflowPlugin<EnumActions, EnumActionsAsync, EnumConditions, EnumConditionsAsync>, ICustomWorkflowRuleProvider, IWorkflowRuleProvider
        where EnumActions : struct 
        where EnumActionsAsync : struct
        where EnumConditions : struct
        where EnumConditionsAsync : struct
        where EnumRules : struct 
        where EnumRulesAsync : struct
    {
        /// <summary>
        /// Rules to exclude
        /// </summary>
        protected Dictionary<EnumRules, ExcludeRule> RulesExcludeRule { get; } = new Dictionary<EnumRules, ExcludeRule>();

        /// <summary>
        /// Async Rules to exclude
        /// </summary>
        protected Dictionary<EnumRulesAsync, ExcludeRule> RulesAsyncExcludeRule { get; } = new Dictionary<EnumRulesAsync, ExcludeRule>();

        /// <summary>
        /// Contains Rules implementation (IWorkflowRuleProvider)
        /// </summary>
        protected Dictionary<EnumRules, CheckDelegate> RulesCheck { get; } = new Dictionary<EnumRules, CheckDelegate>();

        /// <summary>
        /// Contains Async Rules implementation (IWorkflowRuleProvider)
        /// </summary>
        protected Dictionary<EnumRulesAsync, CheckAsyncDelegate> RulesCheckAsync { get; } = new Dictionary<EnumRulesAsync, CheckAsyncDelegate>();

        /// <summary>
        /// Contains GetIdentities Rules implementation (IWorkflowRuleProvider)
        /// </summary>
        protected Dictionary<EnumRules, GetIdentitiesDelegate> RulesGetIdentities { get; } = new Dictionary<EnumRules, GetIdentitiesDelegate>();

        /// <summary>
        /// Contains GetIdentities Async Rules implementation (IWorkflowRuleProvider)
        /// </summary>
        protected Dictionary<EnumRulesAsync, GetIdentitiesAsyncDelegate> RulesGetIdentitiesAsync { get; } = new Dictionary<EnumRulesAsync, GetIdentitiesAsyncDelegate>();

        /// <summary>
        /// Optional replacement provider. While null, every rule runs its own delegate from the
        /// dictionaries below.
        /// </summary>
        private IWorkflowRuleProvider _workflowRuleProvider;

        #region IWorkflowRuleProvider implementation
        /// <summary>
        /// Получить список правил 
        /// </summary>
        /// <param name="namesSearchType">Тип имен для правил</param>
        /// <returns>Список имен правил</returns>
        protected virtual List<EnumRules> GetRules(NamesSearchType namesSearchType) // IWorkflowRuleProvider
        {
            // A disabled plugin reports no rules at all, whatever the search type.
            if (Disabled)
                return new List<EnumRules>();
            // All lists every implemented rule and ignores exclusions.
            if (namesSearchType == NamesSearchType.All)
                return RulesCheck.Keys.ToList();

            // Exclusion predicates run on every call, so a rule can drop in and out of the list as
            // its predicate's result changes. A rule with no predicate is always listed.
            return RulesCheck.Keys.Except(RulesExcludeRule.Where(x => x.Value()).Select(x => x.Key)).ToList();
        }

        /// <summary>
        /// Получить список асинхронных правил 
        /// </summary>
        /// <param name="namesSearchType">Тип имен для правил</param>
        /// <returns>Список имен асинхронных правил</returns>
        protected virtual List<EnumRulesAsync> GetRulesAsync(NamesSearchType namesSearchType) // IWorkflowRuleProvider
        {
            // Same as for synchronous rules: disabled means an empty list.
            if (Disabled)
                return new List<EnumRulesAsync>();
            if (namesSearchType == NamesSearchType.All)
                return RulesCheckAsync.Keys.ToList();

            // Predicates run on every call, as in the synchronous list.
            return RulesCheckAsync.Keys.Except(RulesAsyncExcludeRule.Where(x => x.Value()).Select(x => x.Key)).ToList();
        }

        /// <summary>
        /// Получить список правил для схемы по коду
        /// </summary>
        /// <param name="schemeCode">Код схемы</param>
        /// <param name="namesSearchType">Тип имен для правил</param>
        /// <returns>Список имен правил и асинхронных правил</returns>
        public virtual List<string> GetRules(string schemeCode, NamesSearchType namesSearchType) // IWorkflowRuleProvider
        {
            if (Disabled)
                return new List<string>();
            // Async names come first. Union drops duplicates, so a name present in both enums
            // appears once.
            var rulesAsyncNames = HelperEnum.GetNames<EnumRulesAsync>(GetRulesAsync(namesSearchType));
            var rulesNames = HelperEnum.GetNames<EnumRules>(GetRules(namesSearchType));
            return rulesAsyncNames.Union(rulesNames).ToList();
        }

        /// <summary>
        /// Проверить правило.
        /// </summary>
        /// <param name="processInstance">Экземпляр процесса</param>
        /// <param name="runtime">Экземпляр runtime</param>
        /// <param name="identityId">Идентификатор пользователя</param>
        /// <param name="ruleName">Имя правила</param>
        /// <param name="parameter">Параметры правила</param>
        /// <returns>Возвращает true, если правило выполняется</returns>
        public virtual bool Check(ProcessInstance processInstance, WorkflowRuntime runtime, string identityId, string ruleName, string parameter) // IWorkflowRuleProvider
        {
            // The name must parse to EnumRules and have a registered delegate. This check runs
            // before the override is consulted, so the override cannot supply a rule this plugin
            // lacks.
            if (!HelperEnum.TryGetValue<EnumRules>(ruleName, out var rule) || !RulesCheck.ContainsKey(rule))
                throw new NotImplementedException($"Check rule with name {ruleName} isn't implemented");

            // A null override or a null process instance does not throw here. The comparison with
            // true treats a missing override as "not listed".
            if (_workflowRuleProvider?.GetRules(processInstance?.SchemeCode, NamesSearchType.All).Contains(ruleName) == true)
            {
                // The override handles the call only when it lists the rule and reports it as
                // synchronous. Otherwise the local delegate runs.
                if (!_workflowRuleProvider.IsCheckAsync(ruleName,processInstance?.SchemeCode))
                    return _workflowRuleProvider.Check(processInstance, runtime, identityId, ruleName, parameter);
            }

            return RulesCheck[rule].Invoke(processInstance, runtime, identityId, ruleName, parameter);
        }

        /// <summary>
        /// Проверить асинхронное правило.
        /// </summary>
        /// <param name="processInstance">Экземпляр процесса</param>
        /// <param name="runtime">Экземпляр runtime</param>
        /// <param name="identityId">Идентификатор пользователя</param>
        /// <param name="ruleName">Имя правила</param>
        /// <param name="parameter">Параметры правила</param>
        /// <returns>Возвращает true, если правило выполняется</returns>
        public virtual async Task<bool> CheckAsync(ProcessInstance processInstance, WorkflowRuntime runtime, string identityId, string ruleName, string parameter, CancellationToken token)
        {
            // The name must parse to EnumRulesAsync and have a registered async delegate.
            // Otherwise this throws before the override is consulted.
            if (!HelperEnum.TryGetValue<EnumRulesAsync>(ruleName, out var ruleAsync) ||
                !RulesCheckAsync.ContainsKey(ruleAsync))
                throw new NotImplementedException($"Check rule with name {ruleName} isn't implemented");

            if (_workflowRuleProvider?.GetRules(processInstance?.SchemeCode, NamesSearchType.All).Contains(ruleName) == true)
            {
                // The override is used only for a rule it reports as async. Otherwise the local
                // async delegate runs.
                if (_workflowRuleProvider.IsCheckAsync(ruleName,processInstance?.SchemeCode))
                    return await _workflowRuleProvider.CheckAsync(processInstance, runtime, identityId, ruleName, parameter, token).ConfigureAwait(false);
            }

            var result = await RulesCheckAsync[ruleAsync].Invoke(processInstance, runtime, identityId, ruleName, parameter, token).ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Получить список возможных идентификаторов с фильтром параметра
        /// </summary>
        /// <param name="processInstance">Экземпляр процесса</param>
        /// <param name="runtime">Экземпляр runtime</param>
        /// <param name="ruleName">Имя правила</param>
        /// <param name="parameter">Параметр</param>
        /// <returns>Список идентификаторов</returns>
        public virtual IEnumerable<string> GetIdentities(ProcessInstance processInstance, WorkflowRuntime runtime, string ruleName, string parameter) // IWorkflowRuleProvider
        {
            // Requires a registered GetIdentities delegate for the name, even when the override
            // would handle the call.
            if (!HelperEnum.TryGetValue<EnumRules>(ruleName, out var rule) || !RulesGetIdentities.ContainsKey(rule))
                throw new NotImplementedException($"Get identities rule with name {ruleName} isn't implemented");

            if (_workflowRuleProvider?.GetRules(processInstance?.SchemeCode, NamesSearchType.All).Contains(ruleName) == true)
            {
                // Delegates to the override only for rules it lists and reports as synchronous.
                if (!_workflowRuleProvider.IsGetIdentitiesAsync(ruleName,processInstance?.SchemeCode))
                    return _workflowRuleProvider.GetIdentities(processInstance, runtime, ruleName, parameter);
            }

            return RulesGetIdentities[rule].Invoke(processInstance, runtime, ruleName, parameter);
        }

        /// <summary>
        /// Получить список возможных идентификаторов с фильтром параметра
        /// </summary>
        /// <param name="processInstance">Экземпляр процесса</param>
        /// <param name="runtime">Экземпляр runtime</param>
        /// <param name="ruleName">Имя правила</param>
        /// <param name="parameter">Параметр</param>
        /// <returns>Список идентификаторов</returns>
        public virtual async Task<IEnumerable<string>> GetIdentitiesAsync(ProcessInstance processInstance, WorkflowRuntime runtime, string ruleName, string parameter, CancellationToken token)
        {
            // Requires a registered async GetIdentities delegate before the override is consulted.
            if (!HelperEnum.TryGetValue<EnumRulesAsync>(ruleName, out var ruleAsync) || !RulesGetIdentitiesAsync.ContainsKey(ruleAsync))
                throw new NotImplementedException($"Get identities rule with name {ruleName} isn't implemented");

            if (_workflowRuleProvider?.GetRules(processInstance?.SchemeCode, NamesSearchType.All).Contains(ruleName) == true)
            {
                // Delegates to the override only for rules it lists and reports as async.
                if (_workflowRuleProvider.IsGetIdentitiesAsync(ruleName,processInstance?.SchemeCode))
                    return await _workflowRuleProvider.GetIdentitiesAsync(processInstance, runtime, ruleName, parameter, token).ConfigureAwait(false);
            }

            var result = await RulesGetIdentitiesAsync[ruleAsync].Invoke(processInstance, runtime, ruleName, parameter, token).ConfigureAwait(false);
            return result;
        }
        #endregion

        #region ICustomWorkflowRuleProvider implementation
        /// <summary>
        /// Определяет является ли правило асинхронным по указанному имени и коду процесса
        /// </summary>
        /// <param name="ruleName">Имя правила</param> 
        /// <param name="schemeCode">Код процесса</param>
        /// <returns>true если правило является асинхронным и false иначе</returns>
        public virtual bool IsCheckAsync(string ruleName, string schemeCode)
        {
            // Depends only on the names in EnumRulesAsync. schemeCode does not affect the result.
            var rulesAsync = HelperEnum.GetNames<EnumRulesAsync>();
            return rulesAsync.Contains(ruleName);
        }

        /// <summary>
        /// Определяет является ли правило асинхронным по указанному имени и коду процесса
        /// </summary>
        /// <param name="ruleName">Имя правила</param> 
        /// <param name="schemeCode">Код процесса</param>
        /// <returns>true если правило является асинхронным и false иначе</returns>
        public virtual bool IsGetIdentitiesAsync(string ruleName, string schemeCode)
        {
            // Same test as IsCheckAsync: a member of EnumRulesAsync counts as async.
            var rulesAsync = HelperEnum.GetNames<EnumRulesAsync>();
            return rulesAsync.Contains(ruleName);
        }

        void ICustomWorkflowRuleProvider.ExcludeRule_(string ruleName, ExcludeRule excludeRule)
        {
            // The name only has to parse as EnumRules. No Check delegate has to be registered.
            if (!HelperEnum.TryGetValue<EnumRules>(ruleName, out var rule))
                throw new NotImplementedException($"Rule with name {ruleName} isn't implemented");
            // The indexer replaces any earlier predicate for this rule, so the last call wins.
            RulesExcludeRule[rule] = GetExcludeRule(excludeRule);
        }

        void ICustomWorkflowRuleProvider.ExcludeRuleAsync_(string ruleName, ExcludeRule excludeRule)
        {
            if (!HelperEnum.TryGetValue<EnumRulesAsync>(ruleName, out var rule))
                throw new NotImplementedException($"Rule with name {ruleName} isn't implemented");
            // Replaces any earlier async predicate for this rule.
            RulesAsyncExcludeRule[rule] = GetExcludeRule(excludeRule);
        }

        /// <summary>
        /// Исключить правило
        /// </summary>
        /// <param name="ruleName">Имя правила</param>
        /// <param name="excludeRule">Исключить правило</param>
        public void ExcludeRule(string ruleName, ExcludeRule excludeRule = null)
        {
            // The cast is required because HasInRule and the ExcludeRule_ members are explicit
            // interface implementations.
            var customProvider = (ICustomWorkflowRuleProvider) this;
            var hasInRule = customProvider.HasInRule(ruleName);
            var hasInRuleAsync = customProvider.HasInRuleAsync(ruleName);
            // Both checks return false while Disabled, so excluding a rule on a disabled plugin
            // throws.
            if (!hasInRule && !hasInRuleAsync)
                throw new NotImplementedException($"Rule with name {ruleName} isn't implemented");
            // A name found in both enums is excluded in both lists.
            if (hasInRule)
                customProvider.ExcludeRule_(ruleName, GetExcludeRule(excludeRule));
            if (hasInRuleAsync)
                customProvider.ExcludeRuleAsync_(ruleName, GetExcludeRule(excludeRule));
        }

        private ExcludeRule GetExcludeRule(ExcludeRule excludeRule)
        {
            // A null predicate means the rule is excluded unconditionally.
            return excludeRule ?? new ExcludeRule(() => true);
        }

        bool ICustomWorkflowRuleProvider.HasInRule(string ruleName)
        {
            // Always false while the plugin is disabled.
            return !Disabled && HelperEnum.Contains(typeof(EnumRules), ruleName);
        }

        bool ICustomWorkflowRuleProvider.HasInRuleAsync(string ruleName)
        {
            return !Disabled && HelperEnum.Contains(typeof(EnumRulesAsync), ruleName);
        }

        /// <summary>
        /// Валидация наличия переназначаемых правил
        /// </summary>
        /// <param name="rules">Список правил</param>
        /// <param name="withExceptions">Выбрасывать ли исключение при отсутствии правила</param>
        /// <returns>Возвращает true, если валидация пройдена.</returns>
        public bool ValidateRules(out List<string> rules, bool withExceptions = false)
        {
            var result = true;

            // &= does not short-circuit, so both dictionaries are validated. The result is true
            // only if both pass.
            result &= HelperEnum.ValidateEnumInDictionary(RulesCheck, withExceptions, out rules);
            result &= HelperEnum.ValidateEnumInDictionary(RulesGetIdentities, withExceptions, out rules);
            return result;
        }

        /// <summary>
        /// Валидация наличия переназначаемых правил
        /// </summary>
        /// <param name="rulesAsync">Список асинхронных правил</param>
        /// <param name="withExceptions">Выбрасывать ли исключение при отсутствии правила</param>
        /// <returns>Возвращает true, если валидация пройдена.</returns>
        public bool ValidateRulesAsync(out List<string> rulesAsync, bool withExceptions = false)
        {
            var result = true;

            // Both async dictionaries are validated. The result is true only if both pass.
            result &= HelperEnum.ValidateEnumInDictionary(RulesCheckAsync, withExceptions, out rulesAsync);
            result &= HelperEnum.ValidateEnumInDictionary(RulesGetIdentitiesAsync, withExceptions, out rulesAsync);
            return result;
        }
        
        #endregion

        /// <summary>
        /// Переопределяет код WF, т.е. переопределяет методы IWorkflowRuleProvider (если вдруг нужно переопределить и структуру)
        /// </summary>
        /// <param name="workflowRuleProvider">Новый src IWorkflowRuleProvider</param>
        public void OverrideRuleProvider(IWorkflowRuleProvider workflowRuleProvider)
        {
            // Passing null restores local-only behaviour, because every call site reaches the
            // override through ?. or behind a null check.
            _workflowRuleProvider = workflowRuleProvider;
        }
    }
}
