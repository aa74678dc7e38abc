using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.CodeActions
{
    /// <summary>
    /// Holds the compiled code actions of a scheme (or the global ones), keyed by code action name
    /// within each code action type. A name is either sync or async within its type. The compiled
    /// methods have these signatures (parameter is the action parameter of the call):
    /// Action: void (ProcessInstance, WorkflowRuntime, string parameter), async Task (..., CancellationToken);
    /// Condition: bool (ProcessInstance, WorkflowRuntime, string parameter), async Task&lt;bool&gt; (..., CancellationToken);
    /// RuleCheck: bool (ProcessInstance, WorkflowRuntime, string identityId, string parameter), async Task&lt;bool&gt; (..., CancellationToken);
    /// RuleGet: IEnumerable&lt;string&gt; (ProcessInstance, WorkflowRuntime, string parameter), async Task&lt;IEnumerable&lt;string&gt;&gt; (..., CancellationToken).
    /// The invoker is filled once, by the compiler, and only read afterwards.
    /// </summary>
    public sealed class CodeActionsInvoker
    {
        private readonly Dictionary<string, Action<ProcessInstance, WorkflowRuntime, string>> _actions =
            new Dictionary<string, Action<ProcessInstance, WorkflowRuntime, string>>(StringComparer.Ordinal);

        private readonly Dictionary<string, Func<ProcessInstance, WorkflowRuntime, string, CancellationToken, Task>> _actionsAsync =
            new Dictionary<string, Func<ProcessInstance, WorkflowRuntime, string, CancellationToken, Task>>(StringComparer.Ordinal);

        private readonly Dictionary<string, Func<ProcessInstance, WorkflowRuntime, string, bool>> _conditions =
            new Dictionary<string, Func<ProcessInstance, WorkflowRuntime, string, bool>>(StringComparer.Ordinal);

        private readonly Dictionary<string, Func<ProcessInstance, WorkflowRuntime, string, CancellationToken, Task<bool>>> _conditionsAsync =
            new Dictionary<string, Func<ProcessInstance, WorkflowRuntime, string, CancellationToken, Task<bool>>>(StringComparer.Ordinal);

        private readonly Dictionary<string, Func<ProcessInstance, WorkflowRuntime, string, string, bool>> _ruleChecks =
            new Dictionary<string, Func<ProcessInstance, WorkflowRuntime, string, string, bool>>(StringComparer.Ordinal);

        private readonly Dictionary<string, Func<ProcessInstance, WorkflowRuntime, string, string, CancellationToken, Task<bool>>> _ruleChecksAsync =
            new Dictionary<string, Func<ProcessInstance, WorkflowRuntime, string, string, CancellationToken, Task<bool>>>(StringComparer.Ordinal);

        private readonly Dictionary<string, Func<ProcessInstance, WorkflowRuntime, string, IEnumerable<string>>> _ruleGets =
            new Dictionary<string, Func<ProcessInstance, WorkflowRuntime, string, IEnumerable<string>>>(StringComparer.Ordinal);

        private readonly Dictionary<string, Func<ProcessInstance, WorkflowRuntime, string, CancellationToken, Task<IEnumerable<string>>>> _ruleGetsAsync =
            new Dictionary<string, Func<ProcessInstance, WorkflowRuntime, string, CancellationToken, Task<IEnumerable<string>>>>(StringComparer.Ordinal);

        #region Registration

        /// <summary>
        /// Registers a compiled method under the code action name. A static method is bound as it
        /// is; an instance method needs its target. Throws ArgumentException when the signature
        /// does not fit the type (see the class summary) or the name is already registered for the
        /// type.
        /// </summary>
        public void Register(CodeActionType type, bool isAsync, string name, MethodInfo method, object target = null)
        {
            if (method == null)
                throw new ArgumentNullException(nameof(method));

            var delegateType = GetDelegateType(type, isAsync);
            var compiled = method.IsStatic ? method.CreateDelegate(delegateType) : method.CreateDelegate(delegateType, target);
            Register(type, name, compiled);
        }

        /// <summary>
        /// Registers a compiled delegate under the code action name; whether it is async follows
        /// from the delegate type. Throws ArgumentException when the delegate does not fit the type
        /// or the name is already registered for the type.
        /// </summary>
        public void Register(CodeActionType type, string name, Delegate method)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("The name of a code action must be specified.", nameof(name));
            if (method == null)
                throw new ArgumentNullException(nameof(method));

            if (Exists(type, name))
                throw new ArgumentException($"Code action with name '{name}' and type '{type}' is already registered.", nameof(name));

            switch (type)
            {
                case CodeActionType.Action when method is Action<ProcessInstance, WorkflowRuntime, string> action:
                    _actions.Add(name, action);
                    break;
                case CodeActionType.Action when method is Func<ProcessInstance, WorkflowRuntime, string, CancellationToken, Task> actionAsync:
                    _actionsAsync.Add(name, actionAsync);
                    break;
                case CodeActionType.Condition when method is Func<ProcessInstance, WorkflowRuntime, string, bool> condition:
                    _conditions.Add(name, condition);
                    break;
                case CodeActionType.Condition when method is Func<ProcessInstance, WorkflowRuntime, string, CancellationToken, Task<bool>> conditionAsync:
                    _conditionsAsync.Add(name, conditionAsync);
                    break;
                case CodeActionType.RuleCheck when method is Func<ProcessInstance, WorkflowRuntime, string, string, bool> ruleCheck:
                    _ruleChecks.Add(name, ruleCheck);
                    break;
                case CodeActionType.RuleCheck when method is Func<ProcessInstance, WorkflowRuntime, string, string, CancellationToken, Task<bool>> ruleCheckAsync:
                    _ruleChecksAsync.Add(name, ruleCheckAsync);
                    break;
                case CodeActionType.RuleGet when method is Func<ProcessInstance, WorkflowRuntime, string, IEnumerable<string>> ruleGet:
                    _ruleGets.Add(name, ruleGet);
                    break;
                case CodeActionType.RuleGet when method is Func<ProcessInstance, WorkflowRuntime, string, CancellationToken, Task<IEnumerable<string>>> ruleGetAsync:
                    _ruleGetsAsync.Add(name, ruleGetAsync);
                    break;
                default:
                    throw new ArgumentException($"A delegate of type {method.GetType().Name} cannot be registered as code action '{name}' of type '{type}'.", nameof(method));
            }
        }

        private bool Exists(CodeActionType type, string name)
        {
            switch (type)
            {
                case CodeActionType.Action:
                    return ExistsAction(name);
                case CodeActionType.Condition:
                    return ExistsCondition(name);
                case CodeActionType.RuleCheck:
                    return ExistsRuleCheck(name);
                case CodeActionType.RuleGet:
                    return ExistsRuleGet(name);
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }

        private static Type GetDelegateType(CodeActionType type, bool isAsync)
        {
            switch (type)
            {
                case CodeActionType.Action:
                    return isAsync
                        ? typeof(Func<ProcessInstance, WorkflowRuntime, string, CancellationToken, Task>)
                        : typeof(Action<ProcessInstance, WorkflowRuntime, string>);
                case CodeActionType.Condition:
                    return isAsync
                        ? typeof(Func<ProcessInstance, WorkflowRuntime, string, CancellationToken, Task<bool>>)
                        : typeof(Func<ProcessInstance, WorkflowRuntime, string, bool>);
                case CodeActionType.RuleCheck:
                    return isAsync
                        ? typeof(Func<ProcessInstance, WorkflowRuntime, string, string, CancellationToken, Task<bool>>)
                        : typeof(Func<ProcessInstance, WorkflowRuntime, string, string, bool>);
                case CodeActionType.RuleGet:
                    return isAsync
                        ? typeof(Func<ProcessInstance, WorkflowRuntime, string, CancellationToken, Task<IEnumerable<string>>>)
                        : typeof(Func<ProcessInstance, WorkflowRuntime, string, IEnumerable<string>>);
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }

        #endregion

        #region Lookup

        /// <summary>
        /// An action of that name is registered, sync or async
        /// </summary>
        public bool ExistsAction(string name) => name != null && (_actions.ContainsKey(name) || _actionsAsync.ContainsKey(name));

        /// <summary>
        /// A condition of that name is registered, sync or async
        /// </summary>
        public bool ExistsCondition(string name) => name != null && (_conditions.ContainsKey(name) || _conditionsAsync.ContainsKey(name));

        /// <summary>
        /// A rule check of that name is registered, sync or async
        /// </summary>
        public bool ExistsRuleCheck(string name) => name != null && (_ruleChecks.ContainsKey(name) || _ruleChecksAsync.ContainsKey(name));

        /// <summary>
        /// A rule get of that name is registered, sync or async
        /// </summary>
        public bool ExistsRuleGet(string name) => name != null && (_ruleGets.ContainsKey(name) || _ruleGetsAsync.ContainsKey(name));

        /// <summary>
        /// The action is run by InvokeActionAsync; false also for an unknown name
        /// </summary>
        public bool IsActionAsync(string name) => name != null && _actionsAsync.ContainsKey(name);

        /// <summary>
        /// The condition is run by InvokeConditionAsync; false also for an unknown name
        /// </summary>
        public bool IsConditionAsync(string name) => name != null && _conditionsAsync.ContainsKey(name);

        /// <summary>
        /// The rule check is run by InvokeRuleCheckAsync; false also for an unknown name
        /// </summary>
        public bool IsCheckRuleAsync(string name) => name != null && _ruleChecksAsync.ContainsKey(name);

        /// <summary>
        /// The rule get is run by InvokeRuleGetAsync; false also for an unknown name
        /// </summary>
        public bool IsGetRuleAsync(string name) => name != null && _ruleGetsAsync.ContainsKey(name);

        #endregion

        #region Invoke

        /// <summary>
        /// Throws NotImplementedException when no sync action of that name is registered.
        /// </summary>
        public void InvokeAction(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter)
        {
            Get(_actions, name, "Sync action")(processInstance, runtime, actionParameter);
        }

        /// <summary>
        /// Throws NotImplementedException when no async action of that name is registered.
        /// </summary>
        public async Task InvokeActionAsync(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter, CancellationToken token)
        {
            await Get(_actionsAsync, name, "Async action")(processInstance, runtime, actionParameter, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Throws NotImplementedException when no sync condition of that name is registered.
        /// </summary>
        public bool InvokeCondition(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter)
        {
            return Get(_conditions, name, "Sync condition")(processInstance, runtime, actionParameter);
        }

        /// <summary>
        /// Throws NotImplementedException when no async condition of that name is registered.
        /// </summary>
        public async Task<bool> InvokeConditionAsync(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter, CancellationToken token)
        {
            return await Get(_conditionsAsync, name, "Async condition")(processInstance, runtime, actionParameter, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Throws NotImplementedException when no sync rule check of that name is registered.
        /// </summary>
        public bool InvokeRuleCheck(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string identityId, string parameter)
        {
            return Get(_ruleChecks, name, "Sync rule check")(processInstance, runtime, identityId, parameter);
        }

        /// <summary>
        /// Throws NotImplementedException when no async rule check of that name is registered.
        /// </summary>
        public async Task<bool> InvokeRuleCheckAsync(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string identityId, string parameter,
            CancellationToken token)
        {
            return await Get(_ruleChecksAsync, name, "Async rule check")(processInstance, runtime, identityId, parameter, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Throws NotImplementedException when no sync rule get of that name is registered. A rule
        /// returning null gives an empty list.
        /// </summary>
        public IEnumerable<string> InvokeRuleGet(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string parameter)
        {
            return Get(_ruleGets, name, "Sync rule get")(processInstance, runtime, parameter) ?? Array.Empty<string>();
        }

        /// <summary>
        /// Throws NotImplementedException when no async rule get of that name is registered. A rule
        /// returning null gives an empty list.
        /// </summary>
        public async Task<IEnumerable<string>> InvokeRuleGetAsync(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string parameter,
            CancellationToken token)
        {
            return await Get(_ruleGetsAsync, name, "Async rule get")(processInstance, runtime, parameter, token).ConfigureAwait(false) ?? Array.Empty<string>();
        }

        /// <summary>
        /// A name registered only with the other kind (sync or async) counts as missing, as it does
        /// for the action providers.
        /// </summary>
        private static TDelegate Get<TDelegate>(Dictionary<string, TDelegate> methods, string name, string kind)
        {
            if (name != null && methods.TryGetValue(name, out var method))
                return method;

            throw new NotImplementedException($"{kind} {name} is not implemented in code actions");
        }

        #endregion
    }
}
