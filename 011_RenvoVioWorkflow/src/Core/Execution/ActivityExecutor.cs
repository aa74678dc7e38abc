using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.CodeActions;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Logging.Events;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Execution
{
    /// <summary>
    /// Executes one request: picks the first parameters entry whose conditions hold and runs the
    /// implementation of its activity. Conditional entries are tried first, in their order, then
    /// the Always entries, then the Otherwise entries. Actions and conditions are looked up in the
    /// action provider and in the code actions of the scheme and of the runtime, in the order set
    /// by the runtime's ExecutionSearchOrder; expression conditions are run through the compiled
    /// expressions of the scheme. Nothing is thrown: a failure is answered with an
    /// ExecutionResponseError.
    /// </summary>
    internal sealed class ActivityExecutor
    {
        private readonly WorkflowRuntime _runtime;
        private readonly ExecutionRequest _request;
        private readonly CancellationToken _token;

        public ActivityExecutor(WorkflowRuntime runtime, ExecutionRequest request, CancellationToken token)
        {
            _runtime = runtime;
            _request = request;
            _token = token;
        }

        private ProcessInstance ProcessInstance => _request.ProcessInstance;

        private bool IsPreExecution => _request.IsPreExecution || ProcessInstance.IsPreExecution;

        public async Task<ExecutionResponse> Execute()
        {
            var processInstance = ProcessInstance;
            ExecutionRequestParameters current = null;

            try
            {
                ExecutionRequestParameters selected = null;

                // Conditional entries first, then Always, then Otherwise; the first entry that
                // passes is the only one executed.
                foreach (var parameters in OrderForSelection(_request.Parameters))
                {
                    current = parameters;

                    if (await CheckConditionsAsync(parameters).ConfigureAwait(false))
                    {
                        selected = parameters;
                        break;
                    }
                }

                if (selected == null)
                {
                    return ExecutionResponse.Empty(processInstance.ProcessId);
                }

                current = selected;

                // A request that only checks conditions (its actions were stripped by the caller)
                // or that only chooses a fork transition leaves the executed activity of the
                // instance as it is, so the state of the running chain is not disturbed.
                if (!IsConditionsCheckOnly(selected))
                {
                    processInstance.ExecutedActivity = selected.Activity;
                    processInstance.ExecutedTransition = string.IsNullOrEmpty(selected.TransitionName)
                        ? null
                        : processInstance.ProcessScheme.FindTransition(selected.TransitionName);
                }

                // A request whose actions were stripped (null) runs no custom activity either.
                if (selected.Methods != null && !IsConditionsCheckOnly(selected))
                {
                    await ExecuteCustomActivityAsync(selected).ConfigureAwait(false);
                }

                if (selected.Methods != null && selected.Methods.Length > 0)
                {
                    await ExecuteImplementationAsync(selected).ConfigureAwait(false);
                }

                return ExecutionResponse.Create(processInstance.ProcessId, selected.ActivityName, selected.TransitionName);
            }
            catch (Exception ex)
            {
                Log($"Error while executing the `{current?.ActivityName}` activity" +
                    (string.IsNullOrEmpty(current?.TransitionName) ? "." : $" by the `{current.TransitionName}` transition."),
                    ActivityExecutionEventType.ActivityExecutionError, current, ex: ex);

                return new ExecutionResponseError(processInstance.ProcessId, ex, current?.ActivityName, current?.TransitionName);
            }
        }

        private static IEnumerable<ExecutionRequestParameters> OrderForSelection(IEnumerable<ExecutionRequestParameters> parameters)
        {
            var list = parameters.ToList();

            return list.Where(p => !p.IsAlways && !p.IsOtherwise)
                .Concat(list.Where(p => p.IsAlways))
                .Concat(list.Where(p => !p.IsAlways && p.IsOtherwise));
        }

        private bool IsConditionsCheckOnly(ExecutionRequestParameters parameters)
        {
            if (parameters.Methods != null && parameters.Methods.Length > 0)
            {
                return false;
            }

            var activity = parameters.Activity;
            var haveImplementation = IsPreExecution ? activity?.HavePreExecutionImplementation == true : activity?.HaveImplementation == true;

            if (haveImplementation)
            {
                return true;
            }

            // Fork transitions are executed only to choose which subprocess to create.
            return !string.IsNullOrEmpty(parameters.TransitionName) &&
                   ProcessInstance.ProcessScheme.FindTransition(parameters.TransitionName)?.IsFork == true;
        }

        #region Conditions

        private async Task<bool> CheckConditionsAsync(ExecutionRequestParameters parameters)
        {
            if (parameters.IsAlways || parameters.IsOtherwise)
            {
                var marker = parameters.Conditions.First(c => c.Type == (parameters.IsAlways ? ConditionType.Always : ConditionType.Otherwise));

                // In pre-execution a fixed result may close an unconditional transition too.
                if (IsPreExecution && marker.ResultOnPreExecution.HasValue)
                {
                    return marker.ResultOnPreExecution.Value;
                }

                Log($"The `{parameters.TransitionName ?? parameters.ActivityName}` is selected by the {marker.Type} condition.",
                    parameters.IsAlways ? ActivityExecutionEventType.FoundAlwaysCondition : ActivityExecutionEventType.FoundOtherwiseCondition, parameters);

                return true;
            }

            // No conditions at all pass as Always.
            if (parameters.Conditions.Length == 0)
            {
                return true;
            }

            var isAnd = parameters.ConditionsConcatenationType != ConcatenationType.Or;

            foreach (var condition in parameters.Conditions.Where(c => c.Type == ConditionType.Action))
            {
                var result = await CheckActionConditionAsync(condition, parameters).ConfigureAwait(false);

                // And stops at the first false, Or at the first true.
                if (result != isAnd)
                {
                    return result;
                }
            }

            if (parameters.HasExpression)
            {
                // The expression conditions of a transition are compiled into one function,
                // joined by the transition's concatenation type, with inversion and the
                // pre-execution result already applied.
                var invoker = await ExpressionsUtils.GetExpressionInvokerAsync(_runtime, ProcessInstance.ProcessScheme).ConfigureAwait(false);
                var result = await invoker.InvokeAsync(parameters.TransitionName, ProcessInstance).ConfigureAwait(false);

                Log($"The expression of the `{parameters.TransitionName}` transition returned {result.ToLowerCaseString()}.",
                    ActivityExecutionEventType.CallCondition, parameters);

                if (result != isAnd)
                {
                    return result;
                }
            }

            if (isAnd)
            {
                Log($"The `{parameters.TransitionName ?? parameters.ActivityName}` is selected by its conditions.",
                    ActivityExecutionEventType.FoundCondition, parameters);
            }

            return isAnd;
        }

        private async Task<bool> CheckActionConditionAsync(ConditionDefinition condition, ExecutionRequestParameters parameters)
        {
            if (IsPreExecution && condition.ResultOnPreExecution.HasValue)
            {
                return condition.ResultOnPreExecution.Value;
            }

            var action = condition.Action;
            var processInstance = ProcessInstance;
            var schemeCode = processInstance.GetSchemeCodeForActionCall();

            processInstance.ActionParameterBeforeSubstitution = action.ActionParameter;
            var (parameter, _) = await SubstitutionsProcessor.SubstituteAsync(action.ActionParameter, processInstance).ConfigureAwait(false);

            var (invoker, inProvider) = await FindAsync(action.ActionName, schemeCode, true).ConfigureAwait(false);

            bool result;

            if (inProvider)
            {
                Log($"Call the `{action.ActionName}` condition of the action provider.", ActivityExecutionEventType.CallConditionFromProvider, parameters);

                result = _runtime.ActionProvider.IsConditionAsync(action.ActionName, schemeCode)
                    ? await _runtime.ActionProvider.ExecuteConditionAsync(action.ActionName, processInstance, _runtime, parameter, _token).ConfigureAwait(false)
                    : _runtime.ActionProvider.ExecuteCondition(action.ActionName, processInstance, _runtime, parameter);
            }
            else if (invoker != null)
            {
                Log($"Call the `{action.ActionName}` condition.", ActivityExecutionEventType.CallActionCondition, parameters);

                result = invoker.IsConditionAsync(action.ActionName)
                    ? await invoker.InvokeConditionAsync(action.ActionName, processInstance, _runtime, parameter, _token).ConfigureAwait(false)
                    : invoker.InvokeCondition(action.ActionName, processInstance, _runtime, parameter);
            }
            else
            {
                Log($"The `{action.ActionName}` condition is not implemented.", ActivityExecutionEventType.ActionConditionNotImplemented, parameters);
                throw new ActionNotFoundException(action.ActionName, parameters.ActivityName, schemeCode);
            }

            if (condition.ConditionInversion)
            {
                Log($"The result of the `{action.ActionName}` condition is inverted.", ActivityExecutionEventType.InverseCondition, parameters);
                result = !result;
            }

            return result;
        }

        #endregion

        #region Actions

        /// <summary>
        /// Runs the added custom activity whose type the activity has, before its actions, with the
        /// activity's annotations (substituted) as its parameters, as the designer saves its form.
        /// An ordinary activity, or one of a type no added activity has, runs nothing here.
        /// </summary>
        private async Task ExecuteCustomActivityAsync(ExecutionRequestParameters parameters)
        {
            var activity = parameters.Activity;
            var customActivity = activity?.CustomType == null ? null : _runtime.CustomActivities.FirstOrDefault(a => a.Type == activity.CustomType);
            if (customActivity == null)
            {
                return;
            }

            var values = new Dictionary<string, string>();
            foreach (var annotation in activity.Annotations)
            {
                values[annotation.Name] = (await SubstitutionsProcessor.SubstituteAsync(annotation.JsonValue, ProcessInstance).ConfigureAwait(false)).Item1;
            }

            Log($"Execute the `{activity.CustomType}` custom activity.", ActivityExecutionEventType.ExecuteCustomActivity, parameters);

            if (IsPreExecution)
            {
                await customActivity.PreExecutionAsync(_runtime, ProcessInstance, values, _token).ConfigureAwait(false);
            }
            else
            {
                await customActivity.ExecutionAsync(_runtime, ProcessInstance, values, _token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Runs the actions of the entry, under the execution timeout of its activity when one is
        /// set. Pre-execution ignores the timeout.
        /// </summary>
        private async Task ExecuteImplementationAsync(ExecutionRequestParameters parameters)
        {
            var timeout = parameters.Activity?.ExecutionTimeout;

            if (IsPreExecution || timeout == null || timeout.Type == ActivityTimeoutType.NotCorrect || string.IsNullOrWhiteSpace(timeout.Timer))
            {
                await ExecuteActionsAsync(parameters, _token).ConfigureAwait(false);
                return;
            }

            var interval = HelperDateTime.GetInterval(timeout.Timer);
            var attempts = timeout.Type == ActivityTimeoutType.Retry ? Math.Max(0, timeout.RetryCount) + 1 : 1;

            for (var attempt = 1; attempt <= attempts; attempt++)
            {
                if (attempt > 1)
                {
                    Log($"Attempt {attempt} of {attempts} to execute the `{parameters.ActivityName}` activity.", ActivityExecutionEventType.ExecuteAttempt, parameters);
                }

                // The actions get a token that is cancelled at the timeout. An action that does
                // not watch it keeps running after the timeout, but its result is no longer
                // waited for.
                using (var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(_token))
                {
                    var actions = ExecuteActionsAsync(parameters, timeoutSource.Token);

                    if (await actions.WithTimeout((int) Math.Min(int.MaxValue, Math.Max(0, interval.TotalMilliseconds)), timeoutSource).ConfigureAwait(false))
                    {
                        return;
                    }

                    // The abandoned attempt may still fail; observe it so it is not reported as
                    // an unobserved task exception.
                    _ = actions.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                }

                Log($"The execution of the `{parameters.ActivityName}` activity ran out of the {timeout.Timer} timeout.", ActivityExecutionEventType.HandlingTimeout, parameters);
            }

            switch (timeout.Type)
            {
                case ActivityTimeoutType.SetActivity:
                    ProcessInstance.SetActivityAfterActionExecution(timeout.NameForSet);
                    return;
                case ActivityTimeoutType.SetState:
                    ProcessInstance.SetStateAfterActionExecution(timeout.NameForSet);
                    return;
                default:
                    // Reject, and Retry once the attempts are used up.
                    throw new TimeoutException($"The execution of the `{parameters.ActivityName}` activity exceeded the {timeout.Timer} timeout.");
            }
        }

        private async Task ExecuteActionsAsync(ExecutionRequestParameters parameters, CancellationToken token)
        {
            var processInstance = ProcessInstance;

            foreach (var action in parameters.Methods.OrderBy(m => m.Order))
            {
                var handled = await ExecuteActionWithHandlersAsync(action, parameters, token).ConfigureAwait(false);

                // A handler that moved the process elsewhere stops the activity.
                if (handled == ActivityExceptionsHandlerType.SetActivity || handled == ActivityExceptionsHandlerType.SetState)
                {
                    break;
                }

                // An action that asked to leave the activity right after itself skips the rest.
                if (processInstance.BreakRequestToken.BreakExecution && processInstance.BreakRequestToken.BreakAfterAction)
                {
                    break;
                }

                if (_runtime.Settings.CancellationTokenHandling == CancellationTokenHandling.Throw)
                {
                    token.ThrowIfCancellationRequested();
                }
            }
        }

        /// <summary>
        /// Runs the action and applies the first exceptions handler of the activity (by Order)
        /// that lists the type of a thrown exception. Returns the type of the handler that
        /// handled an exception, or NotCorrect when the action succeeded.
        /// </summary>
        private async Task<ActivityExceptionsHandlerType> ExecuteActionWithHandlersAsync(ActionDefinitionReference action, ExecutionRequestParameters parameters, CancellationToken token)
        {
            var retries = 0;

            while (true)
            {
                try
                {
                    await ExecuteActionAsync(action, parameters, token).ConfigureAwait(false);
                    return ActivityExceptionsHandlerType.NotCorrect;
                }
                catch (Exception ex) when (!(ex is OperationCanceledException && token.IsCancellationRequested))
                {
                    var handler = FindExceptionsHandler(parameters.Activity, ex);

                    if (handler == null)
                    {
                        throw;
                    }

                    Log($"The {handler.Type} handler of the `{parameters.ActivityName}` activity handles the exception of the `{action.ActionName}` action.",
                        ActivityExecutionEventType.HandlingException, parameters, ex: ex);

                    switch (handler.Type)
                    {
                        case ActivityExceptionsHandlerType.Ignore:
                            return handler.Type;
                        case ActivityExceptionsHandlerType.SetActivity:
                            ProcessInstance.SetActivityAfterActionExecution(handler.NameForSet);
                            return handler.Type;
                        case ActivityExceptionsHandlerType.SetState:
                            ProcessInstance.SetStateAfterActionExecution(handler.NameForSet);
                            return handler.Type;
                        case ActivityExceptionsHandlerType.Retry:
                            if (retries >= handler.RetryCount)
                            {
                                throw;
                            }

                            retries++;
                            Log($"Attempt {retries + 1} to execute the `{action.ActionName}` action.", ActivityExecutionEventType.ExecuteAttempt, parameters);
                            break;
                        default:
                            throw;
                    }
                }
            }
        }

        /// <summary>
        /// A handler lists full type names; an exception matches when its type or one of its base
        /// types is listed, so System.Exception catches every exception.
        /// </summary>
        private static ActivityExceptionsHandler FindExceptionsHandler(ActivityDefinition activity, Exception exception)
        {
            if (activity?.ExceptionsHandlers == null || activity.ExceptionsHandlers.Count == 0)
            {
                return null;
            }

            var typeNames = new List<string>();
            for (var type = exception.GetType(); type != null; type = type.BaseType)
            {
                typeNames.Add(type.FullName);
                typeNames.Add(type.Name);
            }

            return activity.ExceptionsHandlers
                .Where(h => h.Type != ActivityExceptionsHandlerType.NotCorrect && h.Exceptions != null)
                .OrderBy(h => h.Order)
                .FirstOrDefault(h => h.Exceptions.Any(e => typeNames.Contains(e?.Trim())));
        }

        private async Task ExecuteActionAsync(ActionDefinitionReference action, ExecutionRequestParameters parameters, CancellationToken token)
        {
            var processInstance = ProcessInstance;
            var schemeCode = processInstance.GetSchemeCodeForActionCall();

            processInstance.ActionParameterBeforeSubstitution = action.ActionParameter;
            var (parameter, _) = await SubstitutionsProcessor.SubstituteAsync(action.ActionParameter, processInstance).ConfigureAwait(false);

            var (invoker, inProvider) = await FindAsync(action.ActionName, schemeCode, false).ConfigureAwait(false);

            if (inProvider)
            {
                Log($"Call the `{action.ActionName}` action of the action provider.", ActivityExecutionEventType.CallActionFromProvider, parameters);

                if (_runtime.ActionProvider.IsActionAsync(action.ActionName, schemeCode))
                {
                    await _runtime.ActionProvider.ExecuteActionAsync(action.ActionName, processInstance, _runtime, parameter, token).ConfigureAwait(false);
                }
                else
                {
                    _runtime.ActionProvider.ExecuteAction(action.ActionName, processInstance, _runtime, parameter);
                }

                return;
            }

            if (invoker != null)
            {
                Log($"Call the `{action.ActionName}` action.", ActivityExecutionEventType.CallAction, parameters);

                if (invoker.IsActionAsync(action.ActionName))
                {
                    await invoker.InvokeActionAsync(action.ActionName, processInstance, _runtime, parameter, token).ConfigureAwait(false);
                }
                else
                {
                    invoker.InvokeAction(action.ActionName, processInstance, _runtime, parameter);
                }

                return;
            }

            Log($"The `{action.ActionName}` action is not implemented.", ActivityExecutionEventType.ActionNotImplemented, parameters);
            throw new ActionNotFoundException(action.ActionName, parameters.ActivityName, schemeCode);
        }

        #endregion

        #region Lookup

        /// <summary>
        /// Where an action (or a condition) is implemented: (null, true) for the action provider,
        /// (invoker, false) for code actions, (null, false) when nowhere. The precedence is the
        /// one AuthorizationRuleExecutor applies to rules.
        /// </summary>
        private async Task<(CodeActionsInvoker Invoker, bool InProvider)> FindAsync(string name, string schemeCode, bool isCondition)
        {
            var searchOrder = _runtime.Settings.ExecutionSearchOrder;

            bool InProvider() => isCondition
                ? _runtime.ActionProvider.GetConditions(schemeCode, NamesSearchType.All).Contains(name)
                : _runtime.ActionProvider.GetActions(schemeCode, NamesSearchType.All).Contains(name);

            if (searchOrder.IsProviderFirst())
            {
                if (InProvider())
                {
                    return (null, true);
                }

                var (invoker, _) = await GetCodeActionsInvokerAsync(name, isCondition).ConfigureAwait(false);
                return (invoker, false);
            }

            if (searchOrder.IsProviderLast())
            {
                var (invoker, _) = await GetCodeActionsInvokerAsync(name, isCondition).ConfigureAwait(false);
                if (invoker != null)
                {
                    return (invoker, false);
                }

                return (null, InProvider());
            }

            var (codeActionsInvoker, isDefault) = await GetCodeActionsInvokerAsync(name, isCondition).ConfigureAwait(false);

            // A local invoker goes before the provider when local prevails, the global one when
            // it does not; otherwise the provider is tried first.
            if (codeActionsInvoker != null &&
                (searchOrder.IsLocalPrevailGlobal() && !isDefault || !searchOrder.IsLocalPrevailGlobal() && isDefault))
            {
                return (codeActionsInvoker, false);
            }

            if (InProvider())
            {
                return (null, true);
            }

            return (codeActionsInvoker, false);
        }

        /// <summary>
        /// The code actions invoker holding the action: the local one of the scheme (of its root
        /// scheme for a subprocess) or the global one of the runtime, which is the default; the
        /// search order decides which is searched first.
        /// </summary>
        private async Task<(CodeActionsInvoker Invoker, bool IsDefault)> GetCodeActionsInvokerAsync(string name, bool isCondition)
        {
            var processDefinition = ProcessInstance.ProcessScheme;

            CodeActionsInvoker localInvoker = null;
            if (processDefinition != null)
            {
                if (!processDefinition.IsSubprocessScheme)
                {
                    localInvoker = processDefinition.CodeActionsInvoker;
                }
                else if (processDefinition.RootSchemeId.HasValue)
                {
                    var rootProcessDefinition = await _runtime.Builder.GetProcessSchemeAsync(processDefinition.RootSchemeId.Value).ConfigureAwait(false);
                    localInvoker = rootProcessDefinition?.CodeActionsInvoker;
                }
            }

            var globalInvoker = CodeActionUtils.GetGlobalCodeActionsInvoker(_runtime);

            bool Holds(CodeActionsInvoker invoker) => invoker != null && (isCondition ? invoker.ExistsCondition(name) : invoker.ExistsAction(name));

            var inLocal = Holds(localInvoker);
            var inGlobal = Holds(globalInvoker);

            if (_runtime.Settings.ExecutionSearchOrder.IsLocalPrevailGlobal())
            {
                if (inLocal)
                    return (localInvoker, false);
                if (inGlobal)
                    return (globalInvoker, true);
            }
            else
            {
                if (inGlobal)
                    return (globalInvoker, true);
                if (inLocal)
                    return (localInvoker, false);
            }

            return (null, false);
        }

        #endregion

        /// <summary>
        /// Writes to the process log of the root process when logging is enabled for the scheme.
        /// </summary>
        private void Log(string message, ActivityExecutionEventType eventType, ExecutionRequestParameters parameters, Exception ex = null)
        {
            var processInstance = ProcessInstance;
            if (processInstance == null || !processInstance.LogEnabled)
            {
                return;
            }

            var logParameters = new Dictionary<string, object>
            {
                { "RuntimeId", _runtime.Id },
                { "TenantId", processInstance.TenantId },
                { "IdentityId", processInstance.IdentityId },
                { "ImpersonatedIdentityId", processInstance.ImpersonatedIdentityId },
                { "SchemeCode", processInstance.SchemeCode },
                { "CurrentActivityName", processInstance.CurrentActivityName },
                { "EventType", HelperEnum.Name(eventType) }
            };

            if (!string.IsNullOrEmpty(parameters?.ActivityName))
            {
                logParameters.Add("ActivityName", parameters.ActivityName);
            }

            if (!string.IsNullOrEmpty(parameters?.TransitionName))
            {
                logParameters.Add("TransitionName", parameters.TransitionName);
            }

            if (_request.IsPreExecution)
            {
                logParameters.Add("IsPreExecution", true);
            }

            if (processInstance.IsSubprocess)
            {
                logParameters.Add("ProcessId", processInstance.ProcessId);
                logParameters.Add("IsSubprocess", processInstance.IsSubprocess);
            }

            _runtime.TryLogProcess(processInstance.RootProcessId, message, logParameters, ex: ex);
        }
    }
}
