/*
 * Runs workflow process instances through their scheme. Each public entry point (current or chosen
 * activity, resume, command or timer transitions, process creation, set activity, dry-run
 * pre-execution) builds an ExecutionRequest and passes it to the shared activity executor.
 * ExecuteFullAsync is the common loop: it runs a request, persists the state change and
 * parameters, spawns subprocesses for fork transitions, and follows the new activity's automatic
 * transitions until none remain, an error or break request stops it, or the process is gone. The
 * ProcessInstance carries the shared state between steps: current activity and state, parameters,
 * break token and the start transitional activity. On failure a method sets Idled, Error or
 * Terminated status and then rethrows, mostly as ProcessExecutionException flagged so that outer
 * handlers skip a second status write.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Bus;
using RenvoVio.Workflow.Core.CodeActions;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Logging.Events;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Model.ApprovalMap;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Subprocess;
using RenvoVio.Workflow.Core.Utils;

namespace RenvoVio.Workflow.Core.Execution
{
    /// <summary>
    /// Stateless apart from its two readonly fields, so every method works only through the
    /// ProcessInstance it is given and the owning runtime.
    /// </summary>
    internal sealed class ProcessExecutor
    {
        /// <summary>
        /// The runtime supplies settings, persistence, status changes, events, logging, timers, the
        /// process builder and the authorization executor; nearly every step goes through it.
        /// </summary>
        private readonly WorkflowRuntime _runtimeOwner;
        /// <summary>
        /// A single executor factory, built from the same runtime, handles every Execute call in
        /// this class, whether the run is real, pre-execution or a condition check.
        /// </summary>
        private readonly ActivityExecutorFactory _activityExecutor;

        public ProcessExecutor(WorkflowRuntime runtimeOwner)
        {
            _runtimeOwner = runtimeOwner;
            _activityExecutor = new ActivityExecutorFactory(runtimeOwner);
        }

        /// <summary>
        /// Returns true at once for a transition without a condition. Otherwise it runs a request
        /// for just this transition with Methods cleared, so only the conditions are evaluated.
        /// PreExecuteProcessResponse returns true for an empty response, so negating it gives false
        /// when no transition was taken and true when the executor reported one. An error response
        /// does not give false; it surfaces as an Exception.
        /// </summary>
        public async Task<bool> CheckTransitionConditionAsync(TransitionDefinition transitionDefinition, ProcessInstance processInstance, CancellationToken token)
        {
            if (!transitionDefinition.IsConditionTransition)
            {
                return true;
            }

            var parameters = ExecutionRequestParameters.Create(transitionDefinition);
            parameters.Methods = null; //we don't need actions even if they are defined, nor a custom activity

            var request = ExecutionRequest.CreateExecutionRequest(processInstance, parameters);
            
            // The response's executed names are not used here; only whether it is empty, an error,
            // or neither matters.
            var response = await _activityExecutor.Execute(request, token).ConfigureAwait(false);
            return !PreExecuteProcessResponse(response);
        }

        /// <summary>
        /// Re-executes the instance's current activity with a single Always condition and then
        /// follows its automatic transitions through ExecuteFullAsync. The bool that
        /// ExecuteFullAsync returns is discarded.
        /// </summary>
        public async Task ExecuteCurrentActivityAsync(ProcessInstance processInstance, CancellationToken token)
        {
            // Passes null, unlike ExecuteActivityAsync, which passes the activity it is about to
            // run.
            processInstance.SetStartTransitionalProcessActivity(null);

            var parameters = ExecutionRequestParameters.Create(processInstance.CurrentActivity, new List<ConditionDefinition>() { ConditionDefinition.Always });

            var request = ExecutionRequest.CreateExecutionRequest(processInstance, parameters);

            await ExecuteFullAsync(request, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the given activity as the next step with an Always condition and records it as the
        /// start transitional activity before ExecuteFullAsync continues through any automatic
        /// transitions.
        /// </summary>
        public async Task ExecuteActivityAsync(ProcessInstance processInstance, ActivityDefinition activityDefinition, CancellationToken token)
        {
            processInstance.SetStartTransitionalProcessActivity(activityDefinition);

            var parameters = ExecutionRequestParameters.Create(activityDefinition, new List<ConditionDefinition>() { ConditionDefinition.Always });

            var request = ExecutionRequest.CreateExecutionRequest(processInstance, parameters);

            await ExecuteFullAsync(request, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Resumes from the given activity by running only its non-fork automatic transitions. It
        /// returns false when there are none, after the status has been settled, and otherwise
        /// returns ExecuteFullAsync's result, which is true once any step ran. TryCreateStopwatch
        /// returns null when logging is off, and a using block over null is legal in C#, so no log
        /// entry is produced then.
        /// </summary>
        public async Task<bool> ResumeAsync(ProcessInstance processInstance, ActivityDefinition activityDefinition, CancellationToken token)
        {
            using (TryCreateStopwatch(processInstance, args =>
            {
                // The null-conditional keeps the log callback from throwing when no activity was
                // passed; the name is then empty in the message.
                var message = "Resume execution from `" + activityDefinition?.Name + "` activity.";
                var parameters = new Dictionary<string, object>()
                {
                    {"RuntimeId", _runtimeOwner.Id},
                    {"TenantId", processInstance.TenantId},
                    {"IdentityId", processInstance.IdentityId},
                    {"ImpersonatedIdentityId", processInstance.ImpersonatedIdentityId},
                    {"SchemeCode", processInstance.SchemeCode},
                    {"CurrentActivityName", activityDefinition?.Name},
                    {"EventType", HelperEnum.Name(ActivityExecutionEventType.ResumeExecution)}
                };

                // Entries are logged under RootProcessId, so the subprocess's own id and flag are
                // added to tell its entries apart from the root's.
                if (processInstance.IsSubprocess)
                {
                    parameters.Add("ProcessId", processInstance.ProcessId);
                    parameters.Add("IsSubprocess", processInstance.IsSubprocess);
                }

                _runtimeOwner.TryLogProcess(processInstance.RootProcessId, message, parameters, args.StartTime);
            }))
            {
                try
                {
                    processInstance.SetStartTransitionalProcessActivity(activityDefinition);

                    // Fork transitions are not started on resume; only NotFork automatic
                    // transitions are collected.
                    var autoTransitions = processInstance.ProcessScheme.GetAutoTransitionForActivity(activityDefinition, ForkTransitionSearchType.NotFork).ToList();

                    // With nothing to run, a status is still written before returning false: Idled
                    // or Finalized chosen from the current activity, or plain Idled when the
                    // instance has no current activity.
                    if (!autoTransitions.Any())
                    {
                        if (processInstance.CurrentActivity != null)
                        {
                            await _runtimeOwner.SetIdledOrFinalizedStatusAsync(processInstance, processInstance.CurrentActivity).ConfigureAwait(false);
                        }
                        else
                        {
                            await _runtimeOwner.SetProcessNewStatusAsync(processInstance, ProcessStatus.Idled).ConfigureAwait(false);
                        }

                        return false;
                    }

                    //run only automatic transitions
                    var parameters = new List<ExecutionRequestParameters>();

                    // All automatic transitions go into one request, and the executor decides
                    // which of them fires.
                    parameters.AddRange(autoTransitions.Select(ExecutionRequestParameters.Create));
                    var request = ExecutionRequest.CreateExecutionRequest(processInstance, parameters);

                    return await ExecuteFullAsync(request, token).ConfigureAwait(false);
                }
                catch (ProcessExecutionException e)
                {
                    // If the inner failure already set a status, it is left alone; otherwise Idled
                    // is written. The rewrapped exception carries true, so enclosing handlers that
                    // check the flag do not write a status again.
                    if (!e.ProcessStatusWasCorrectlySet)
                    {
                        await _runtimeOwner.SetProcessNewStatusAsync(processInstance, ProcessStatus.Idled).ConfigureAwait(false);
                    }

                    throw new ProcessExecutionException($"Error Resume from {activityDefinition?.Name} activity. Workflow Id={processInstance.ProcessId}", e, true);
                }
                catch (Exception e)
                {
                    // Any other exception always resets the status to Idled before it is wrapped.
                    await _runtimeOwner.SetProcessNewStatusAsync(processInstance, ProcessStatus.Idled).ConfigureAwait(false);
                    throw new ProcessExecutionException($"Error Resume from {activityDefinition?.Name} activity. Workflow Id={processInstance.ProcessId}", e, true);
                }
            }
        }

        /// <summary>
        /// Dry-runs the scheme from fromActivityName to predict the path the process would take. It
        /// returns ActivityDto entries starting with the requested activity, flagged IsCurrent,
        /// each carrying the transition taken out of it. The instance's current activity name and
        /// state are moved in memory while walking, and no persistence write is made here. The walk
        /// stops at a final activity, when no transition fires, or once the list reaches
        /// MaxPreExecutionTransitions. AssertExecutionCounter throws if the walk exceeds
        /// MaxNumberOfPerformedActivities.
        /// </summary>
        public async Task<List<ActivityDto>> PreExecuteAsync(string fromActivityName, bool ignoreCurrentStateCheck, ProcessInstance processInstance, CancellationToken token)
        {
            var presumeActivityList = new List<ActivityDto>();

            // Persisted parameters are loaded first so that conditions evaluated during the dry
            // run see stored values.
            await _runtimeOwner.PersistenceProvider.FillPersistedProcessParametersAsync(processInstance).ConfigureAwait(false);

            // The activity stored on the instance is looked up separately from the requested start
            // activity so that their states can be compared below.
            var currentActivityFromPI = processInstance.ProcessScheme.FindActivity(processInstance.CurrentActivityName);
            var currentActivity = processInstance.ProcessScheme.FindActivity(fromActivityName);

            var currentActivityDto = new ActivityDto(currentActivity, processInstance.ProcessScheme) { IsCurrent = true };
            
            presumeActivityList.Add(currentActivityDto);
            
            // Unless told to ignore it, the walk is refused when the stored state differs from the
            // requested activity's state. For example, if the instance is stored in state A and
            // the requested activity belongs to state B, a one-element list containing only the
            // start activity is returned.
            if (!ignoreCurrentStateCheck && currentActivityFromPI.State != currentActivity.State)
            {
                return presumeActivityList;
            }

            // This marks the instance for the executor as a dry run. ExecuteFullAsync sets it back
            // to false, but nothing here resets it after the walk.
            processInstance.IsPreExecution = true;

            var preExecutionContext = new PreExecutionContext();

            // Counts walk steps so that a cyclic scheme stops with an exception instead of looping
            // forever.
            long executionCounter = 0;
            do
            {
                executionCounter = AssertExecutionCounter(executionCounter, processInstance);

                // The state is overwritten only when the activity defines one. A stateless
                // activity reached from state S1 leaves CurrentState at S1.
                if (!String.IsNullOrEmpty(currentActivity.State))
                {
                    processInstance.CurrentState = currentActivity.State;
                }

                processInstance.CurrentActivityName = currentActivity.Name;
                
                // Only Direct transitions with non-timer triggers are considered, so timer,
                // reverse and fork branches never appear in the predicted path.
                var transitions = processInstance
                    .ProcessScheme
                    .GetPossibleTransitionsForActivity(currentActivity, ForkTransitionSearchType.NotFork)
                    .Where(t => t.Classifier == TransitionClassifier.Direct && t.Trigger.Type != TriggerType.Timer)
                    .ToList();

                // Reset so that the loop ends unless an auto or command transition below picks the
                // next activity.
                currentActivity = null;

                var autoTransitions = transitions.Where(t => t.Trigger.Type == TriggerType.Auto).ToList();
                var commandTransitions = transitions.Where(t => t.Trigger.Type == TriggerType.Command).ToList();

                // Automatic transitions are evaluated first. The command transitions are passed as
                // the additional list so that the actors of restricted commands still end up in
                // the current-activity identity list.
                var executionParameters = await FillExecutionRequestParametersAsync(processInstance, autoTransitions, preExecutionContext, token, commandTransitions).ConfigureAwait(false);

                var firstOnlyRequest = ExecutionRequest.CreatePreExecutionRequest(processInstance, executionParameters);

                if (executionParameters.Count > 0)
                {
                    var response = await _activityExecutor.Execute(firstOnlyRequest, token).ConfigureAwait(false);
                    // False means the executor took a transition. That transition is attached to
                    // the current DTO, and its target becomes both the next DTO and the activity
                    // for the next iteration.
                    if (!PreExecuteProcessResponse(response))
                    {
                        var executedTransition = processInstance.ProcessScheme.FindTransition(response.ExecutedTransitionName);

                        currentActivityDto.Transitions.Add(new TransitionDto(executedTransition, processInstance.ProcessScheme));
                        currentActivity = executedTransition.To;

                        currentActivityDto = new ActivityDto(currentActivity, processInstance.ProcessScheme);
                        presumeActivityList.Add(currentActivityDto);
                    }
                }

                // Command transitions are tried only when no automatic transition moved the walk,
                // and the MaxPreExecutionTransitions cap is checked only on such iterations.
                if (currentActivity == null)
                {
                    // Commands are tried only when fewer than two of them are unconditional Always
                    // transitions whose first condition has no pre-execution result. For example,
                    // Approve and Reject both Always with no ResultOnPreExecution give a count of
                    // 2, so the walk ends at this activity.
                    if (commandTransitions.Count(t => t.IsAlwaysTransition && !t.Conditions.First().ResultOnPreExecution.HasValue) < 2)
                    {
                        // No additional list is passed here, so the identity parameters are
                        // written again from the command transitions alone.
                        executionParameters = await FillExecutionRequestParametersAsync(processInstance, commandTransitions, preExecutionContext, token).ConfigureAwait(false);
                        firstOnlyRequest = ExecutionRequest.CreatePreExecutionRequest(processInstance, executionParameters);

                        if (executionParameters.Count > 0)
                        {
                            var response = await _activityExecutor.Execute(firstOnlyRequest, token).ConfigureAwait(false);

                            if (!PreExecuteProcessResponse(response))
                            {
                                var executedTransition = processInstance.ProcessScheme.FindTransition(response.ExecutedTransitionName);
                                currentActivityDto.Transitions.Add(new TransitionDto(executedTransition, processInstance.ProcessScheme));
                                currentActivity = executedTransition.To;

                                currentActivityDto = new ActivityDto(currentActivity, processInstance.ProcessScheme);
                                presumeActivityList.Add(currentActivityDto);
                            }
                        }
                    }

                    // Example: with MaxPreExecutionTransitions = 5, the walk returns as soon as
                    // the list holds five activities, even if the last one is not final.
                    if (presumeActivityList.Count >= _runtimeOwner.Settings.MaxPreExecutionTransitions)
                    {
                        return presumeActivityList;
                    }
                }

            } while (currentActivity != null && !currentActivity.IsFinal);

            return presumeActivityList;
        }

        /// <summary>
        /// Runs the caller's chosen transitions as one request through ExecuteFullAsync, with
        /// CancellationToken.None, so it cannot be cancelled. There is no catch here, so status
        /// handling on failure is left to ExecuteFullAsync and the caller.
        /// </summary>
        public async Task ExecuteSelectedTransitionsAsync(ProcessInstance processInstance, IList<TransitionDefinition> transitionDefinitions)
        {
            var parameters = new List<ExecutionRequestParameters>();

            parameters.AddRange(transitionDefinitions.Select(ExecutionRequestParameters.Create));

            var request = ExecutionRequest.CreateExecutionRequest(processInstance, parameters);

            await ExecuteFullAsync(request, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Handles transitions fired by a command or timer. Fork transitions are separated out and
        /// turned into subprocesses first. The remaining transitions go through ExecuteFullAsync,
        /// whose result is returned. When only forks were given, the method returns whether any
        /// subprocess was created. Every failure path writes Idled before rethrowing.
        /// </summary>
        public async Task<bool> ExecuteTriggeredTransitionsAsync(ProcessInstance processInstance, List<TransitionDefinition> transitions, TriggerType type, CancellationToken token)
        {
            // Captured before execution because the loop changes CurrentActivityName, while
            // ExecutedActivity is read when the log callback runs and gives the end activity.
            var currentActivityName = processInstance.CurrentActivityName;
            using (TryCreateStopwatch(processInstance, args =>
            {
                string logMessage;
                // Only Command and Timer triggers get a message text; any other trigger type logs
                // an empty message with the same parameters.
                switch (type)
                {
                    case TriggerType.Command:
                        logMessage = "Trigger execution of a transition on command '" + processInstance.CurrentCommand + $"'. Finished in {args.During}ms.";
                        break;
                    case TriggerType.Timer:
                        logMessage = "Trigger execution of a transition on timer '" + processInstance.ExecutedTimer + $"'. Finished in {args.During}ms.";
                        break;
                    default:
                        logMessage = string.Empty;
                        break;
                }

                var parameters = new Dictionary<string, object>()
                {
                    {"RuntimeId", _runtimeOwner.Id},
                    {"TenantId", processInstance.TenantId},
                    {"IdentityId", processInstance.IdentityId},
                    {"ImpersonatedIdentityId", processInstance.ImpersonatedIdentityId},
                    {"SchemeCode", processInstance.SchemeCode},
                    {"StartTransitionalProcessActivity", currentActivityName},
                    {"EndTransitionalProcessActivity", processInstance.ExecutedActivity?.Name},
                    {"EventType", HelperEnum.Name(ActivityExecutionEventType.TriggerTransition)},
                    {"TriggerType", HelperEnum.Name(type)},
                    { "AvailableTransitionsCount", transitions.Count }
                };
                if (processInstance.IsSubprocess)
                {
                    parameters.Add("ProcessId", processInstance.ProcessId);
                    parameters.Add("IsSubprocess", processInstance.IsSubprocess);
                }

                // The command is logged only for non-timer triggers, because CurrentCommand may
                // still hold an earlier value while a timer fires.
                if (!string.IsNullOrWhiteSpace(processInstance.CurrentCommand) && type != TriggerType.Timer)
                {
                    parameters.Add("Command", processInstance.CurrentCommand);
                }

                if (!string.IsNullOrWhiteSpace(processInstance.ExecutedTimer))
                {
                    parameters.Add("TimerName", processInstance.ExecutedTimer);
                }

                _runtimeOwner.TryLogProcess(processInstance.RootProcessId, logMessage, parameters, args.StartTime);

            }))
            {
                var forkTransitions = transitions.Where(t => t.IsFork).ToList(); //take parent fork transitions
                var commonCommandTransitions = transitions.Where(t => !t.IsFork).ToList().ToList(); //take common transitions

                var wereSubprocessesCreated = false;

                if (forkTransitions.Any())
                {
                    try
                    {
                        // True only when the child set under this process in the tree actually
                        // changed, so a fork whose subprocess name already existed counts as
                        // nothing created.
                        wereSubprocessesCreated = await ChooseTransitionAndCreateSubprocess(forkTransitions, processInstance, token).ConfigureAwait(false);
                        
                        // Parameters are saved only when a subprocess was created.
                        if (wereSubprocessesCreated)
                        {
                            await _runtimeOwner.PersistenceProvider.SavePersistenceParametersAsync(processInstance).ConfigureAwait(false);
                        }

                        // With only fork transitions there is no ExecuteFullAsync run to settle
                        // the parent's status, so Idled is written here directly.
                        if (!commonCommandTransitions.Any())
                        {
                            await _runtimeOwner.SetProcessNewStatusAsync(processInstance, ProcessStatus.Idled).ConfigureAwait(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Fork failures are wrapped in a plain Exception, not a
                        // ProcessExecutionException, so callers get no status-set flag from this
                        // path.
                        await _runtimeOwner.SetProcessNewStatusAsync(processInstance, ProcessStatus.Idled).ConfigureAwait(false);
                        throw new Exception($"Error Execute {type:G} Workflow Id={processInstance.ProcessId}", ex);
                    }
                }

                if (commonCommandTransitions.Any())
                {
                    try
                    {
                        // Passes null before the non-fork transitions run.
                        processInstance.SetStartTransitionalProcessActivity(null);

                        var parameters = new List<ExecutionRequestParameters>();

                        parameters.AddRange(commonCommandTransitions.Select(ExecutionRequestParameters.Create));

                        var request = ExecutionRequest.CreateExecutionRequest(processInstance, parameters);

                        // Returning here means wereSubprocessesCreated is not reported when
                        // non-fork transitions also ran; the result is ExecuteFullAsync's instead.
                        return await ExecuteFullAsync(request, token).ConfigureAwait(false);
                    }
                    catch (ProcessExecutionException e)
                    {
                        if (!e.ProcessStatusWasCorrectlySet)
                        {
                            await _runtimeOwner.SetProcessNewStatusAsync(processInstance, ProcessStatus.Idled).ConfigureAwait(false);
                        }

                        throw new ProcessExecutionException($"Error Execute {type:G} Workflow Id={processInstance.ProcessId}", e, true);
                    }
                    catch (Exception ex)
                    {
                        await _runtimeOwner.SetProcessNewStatusAsync(processInstance, ProcessStatus.Idled).ConfigureAwait(false);
                        throw new Exception($"Error Execute {type:G} Workflow Id={processInstance.ProcessId}", ex);
                    }
                }

                return wereSubprocessesCreated;
            }
        }

        /// <summary>
        /// Prepares a newly created process and starts it. It initializes the persisted record,
        /// seeds persistence parameters from the scheme, applies the caller's initial parameters,
        /// saves them and sets Initialized. MultiThreadProcessExecutor then runs
        /// ExecuteCreatedProcessAsync with status Running, using startingTransition and a predicate
        /// that is true only for a fork transition started in another thread.
        /// </summary>
        public async Task InitCreatedProcessAsync(string identityId, string impersonatedIdentityId, ProcessInstance processInstance, 
            IDictionary<string, object> initialProcessParameters, CancellationToken token, ProcessInstancesTree processInstancesTree = null, TransitionDefinition startingTransition = null, List<string> persist = null)
        {
            await _runtimeOwner.PersistenceProvider.InitializeProcessAsync(processInstance).ConfigureAwait(false);
            processInstance.InitPersistenceParametersFromScheme();

            if (initialProcessParameters != null && initialProcessParameters.Any())
            {
                foreach (var parameter in initialProcessParameters)
                {
                    // Only keys listed in persist become Persistence parameters. Example: persist
                    // = ["Amount"] with {Amount: 5, Note: "x"} stores Amount as persistent and
                    // Note as temporary. A null persist list makes every parameter temporary.
                    var toPersist = persist?.Any(x => x == parameter.Key) == true ? ParameterPurpose.Persistence : ParameterPurpose.Temporary;
                    await processInstance.SetParameterAsync(parameter.Key, parameter.Value, toPersist).ConfigureAwait(false); 
                }
            }

            // Saved before the Initialized status is written, so the stored parameters already
            // include the initial values when the process starts.
            await _runtimeOwner.PersistenceProvider.SavePersistenceParametersAsync(processInstance).ConfigureAwait(false);
            await _runtimeOwner.SetProcessNewStatusAsync(processInstance, ProcessStatus.Initialized).ConfigureAwait(false);
            
            await MultiThreadProcessExecutor.ExecuteAsync(_runtimeOwner, processInstance, ProcessStatus.Running, startingTransition, async () =>
                {
                    // False for a null startingTransition; true only for a fork whose
                    // SubprocessStartupType is AnotherThread.
                    return startingTransition != null && startingTransition.IsFork &&
                        startingTransition.SubprocessStartupType == SubprocessStartupType.AnotherThread;
                },
                async _ =>
                {
                    await ExecuteCreatedProcessAsync(processInstance, identityId, impersonatedIdentityId, token, processInstancesTree).ConfigureAwait(false);
                }).ConfigureAwait(false);
        }

        /// <summary>
        /// Turns each transition into pre-execution request parameters. Side effects on the
        /// instance: it sets the CurrentCommand parameter for command transitions, and it always
        /// writes the two identity-id list parameters gathered from actor lookups. The
        /// preExecutionContext is shared across the calls of one PreExecuteAsync run. It keeps the
        /// last command or restricted transition seen, whose actors are reused for later targets
        /// that have a pre-execution implementation.
        /// </summary>
        private async Task<List<ExecutionRequestParameters>> FillExecutionRequestParametersAsync(ProcessInstance processInstance, List<TransitionDefinition> transitions, PreExecutionContext preExecutionContext,
         CancellationToken token, List<TransitionDefinition> transitionsForAdditional = null)
        {
            var newExecutionParameters = new List<ExecutionRequestParameters>();

            // Returns before any parameter is written, so an empty list leaves the previous
            // identity-id parameters on the instance unchanged.
            if (transitions == null || transitions.Count == 0)
            {
                return newExecutionParameters;
            }

            var identityIds = new List<string>();
            var currentActivityIdentityIds = new List<string>();

            foreach (TransitionDefinition transition in transitions)
            {
                bool isNewTransition = false;
                var parametersLocal = ExecutionRequestParameters.Create(transition, true);

                // Any non-auto trigger or any restricted transition becomes the actor source.
                // isNewTransition marks that its actors also belong to the current activity's
                // list.
                if (transition.Trigger.Type != TriggerType.Auto || transition.Restrictions.Any())
                {
                    preExecutionContext.TransitionForActors = transition;
                    isNewTransition = true;
                }

                // Actors are looked up only when the target has a pre-execution implementation and
                // an actor-source transition exists. That transition may come from an earlier step
                // of the walk: an unrestricted auto transition uses the last command's actors,
                // which then go into identityIds but not into the current-activity list.
                if (transition.To.HavePreExecutionImplementation && preExecutionContext.HaveTransitionForActors)
                {
                    var actorsLocal = await _runtimeOwner
                        .AuthorizationRuleExecutor
                        .GetActorsAsync(processInstance, preExecutionContext.TransitionForActors, token)
                        .ConfigureAwait(false);

                    // Materialized once so that the same actor list can be added to both
                    // collections without enumerating the lookup twice.
                    var actorsIndentitiesLocal = actorsLocal as IList<string> ?? actorsLocal.ToList();

                    identityIds.AddRange(actorsIndentitiesLocal);

                    if (isNewTransition)
                    {
                        currentActivityIdentityIds.AddRange(actorsIndentitiesLocal);
                    }
                }

                if (transition.Trigger.Type == TriggerType.Command)
                {
                    // Each command transition sets CurrentCommand in turn, so with several
                    // commands the parameter is written once per command, in list order.
                    processInstance.AddParameter(ParameterDefinition.Create(DefaultDefinitions.ParameterCurrentCommand, transition.Trigger.Command.Name));
                }

                newExecutionParameters.Add(parametersLocal);
            }

            // Additional transitions add actors only to the current-activity list, only when they
            // have restrictions, and regardless of whether their target has a pre-execution
            // implementation.
            if (transitionsForAdditional != null)
            {
                foreach (var transition in transitionsForAdditional)
                {
                    if (transition.Restrictions.Any())
                    {
                        var actors = await _runtimeOwner.AuthorizationRuleExecutor.GetActorsAsync(processInstance, transition, token).ConfigureAwait(false);
                        currentActivityIdentityIds.AddRange(actors);
                    }
                }
            }

            // Both lists are written even when empty, replacing whatever an earlier iteration
            // stored under these names.
            processInstance.AddParameter(ParameterDefinition.Create(DefaultDefinitions.ParameterIdentityIds, identityIds));
            processInstance.AddParameter(ParameterDefinition.Create(DefaultDefinitions.ParameterIdentityIdsForCurrentActivity, currentActivityIdentityIds));
            return newExecutionParameters;
        }

        /// <summary>
        /// Runs one request without following automatic transitions. An error response is passed to
        /// ProcessErrorResponseAsync, which sets the status and throws unless a workflow-error
        /// handler suppressed it; in that case false is returned. Otherwise the result is true when
        /// the executor did anything.
        /// </summary>
        private async Task<bool> ExecuteFirstOnlyAsync(ExecutionRequest executionRequest, CancellationToken token)
        {
            var response = await _activityExecutor.Execute(executionRequest, token).ConfigureAwait(false);

            if (response.IsError)
            {
                await ProcessErrorResponseAsync(response, executionRequest.ProcessInstance, token).ConfigureAwait(false);
                return false;
            }

            return !response.IsEmplty;
        }

        /// <summary>
        /// The main execution loop shared by every real run. Each iteration executes the current
        /// request, persists the resulting transition, spawns fork subprocesses, applies system
        /// parameters, and then either stops at an activity with no automatic transitions or builds
        /// the next request from them. It returns true if at least one step executed. Exceptions
        /// from steps after execution set an error or terminated status and are wrapped with the
        /// status-set flag.
        /// </summary>
        private async Task<bool> ExecuteFullAsync(ExecutionRequest executionRequest, CancellationToken token)
        {
            // Read once per call. When true, activity-changed events for a chain of automatic
            // steps are deferred and raised once, using a snapshot stored in instance parameters.
            var disableMultipleProcessActivityChanged = _runtimeOwner.Settings.DisableMultipleProcessActivityChanged;
            var wasExecuted = false;

            var processInstance = executionRequest.ProcessInstance;
            var currentRequest = executionRequest;

            // Clears any dry-run flag left by PreExecuteAsync before real execution starts.
            processInstance.IsPreExecution = false;

            long executionCounter = 0;

            var timerManager = _runtimeOwner.TimerManager;
            // Counts automatic steps between checks that the process still exists in storage.
            var processExistingCheckIterations = 0;

            while (true)
            {
                // Nullable because the stored flag may be absent. A null never equals false, so
                // the deferred events guarded by processActivityChangedSent == false are skipped
                // when the parameter was never set.
                bool? processActivityChangedSent = false;
                ProcessInstance previousPi;

                // In deferred mode the sent flag and a cloned previous instance come from
                // parameters written at the end of an earlier step or call. Without a snapshot the
                // live instance is used.
                if (disableMultipleProcessActivityChanged)
                {
                    processActivityChangedSent = processInstance.GetParameter<bool?>(DefaultDefinitions.ParameterProcessActivityChangedSent.Name);
                    previousPi = processInstance.GetParameter<ProcessInstance>(DefaultDefinitions.ParameterPreviousProcessInstance.Name) ?? processInstance;
                } 
                else
                {
                    previousPi = processInstance;
                }

                // Stamped on every iteration, so each automatic step gets its own start time.
                processInstance.StartTransitionTime = _runtimeOwner.RuntimeDateTimeNow;

                // Null when logging is disabled; the actions added below use ?. for that reason.
                using (var stopwatch = TryCreateStopwatch(processInstance))
                {
                    // The counter and the executor call sit outside the try below, so a limit
                    // exception or an executor exception propagates without the status handling of
                    // its catch blocks.
                    executionCounter = AssertExecutionCounter(executionCounter, processInstance);
                    var response = await _activityExecutor.Execute(currentRequest, token).ConfigureAwait(false);

                    ActivityDefinition newCurrentActivity;
                    // On error, a pending deferred activity-changed event is raised with false
                    // first. ProcessErrorResponseAsync then sets the status and throws unless a
                    // handler suppressed it, in which case the loop just stops.
                    if (response.IsError)
                    {
                        if (disableMultipleProcessActivityChanged && processActivityChangedSent == false)
                        {
                            await _runtimeOwner.InvokeProcessActivityChangedAsync(new ProcessActivityChangedEventArgs(
                                previousPi,
                                false), token).ConfigureAwait(false);
                        }

                        await ProcessErrorResponseAsync(response, processInstance, token).ConfigureAwait(false);
                        break;
                    }

                    // Nothing executed: children that are not allowed in the current activity are
                    // dropped, timers are re-registered, before-idle handlers run, the status is
                    // settled, and a final activity-changed event is raised.
                    if (response.IsEmplty)
                    {
                        await CheckSubprocesses(processInstance).ConfigureAwait(false);

                        if (timerManager != null)
                        {
                            await timerManager.ClearAndRegisterTimersAsync(processInstance).ConfigureAwait(false);
                        }

                        await _runtimeOwner.ProcessHandlerManager.InvokeHandlersAsync(_runtimeOwner, processInstance, CallSite.BeforeSetIdledOrFinalized, token).ConfigureAwait(false);

                        await _runtimeOwner.SetIdledOrFinalizedStatusAsync(processInstance, processInstance.CurrentActivity).ConfigureAwait(false);

                        // In normal mode the final event is always raised. In deferred mode it is
                        // raised only when the stored flag is exactly false, so a flag set to true
                        // by an earlier call prevents a duplicate event.
                        if (!disableMultipleProcessActivityChanged || processActivityChangedSent == false)
                        {
                            await _runtimeOwner.InvokeProcessActivityChangedAsync(new ProcessActivityChangedEventArgs(
                                previousPi,
                                true), token).ConfigureAwait(false);
                        }

                        break;
                    }

                    // A step did execute, so any deferred event from a previous call is flushed
                    // with false before the new step is persisted.
                    if (disableMultipleProcessActivityChanged && processActivityChangedSent == false)
                    {
                        await _runtimeOwner.InvokeProcessActivityChangedAsync(new ProcessActivityChangedEventArgs(
                            previousPi,
                            false), token).ConfigureAwait(false);
                    }

                    // Set once any step has run, and never reset, so a later break, missing
                    // process or error response does not turn the result back to false.
                    wasExecuted = true;

                    try
                    {
                        processInstance.LastTransitionDate = _runtimeOwner.RuntimeDateTimeNow;

                        List<ParameterDefinitionWithValue> newSystemParameters;
                        // No transition name means the executor ran an activity directly. A
                        // transition from the current activity to the executed one is built so
                        // that persistence and system parameters can be handled the same way as
                        // for a real transition.
                        if (string.IsNullOrEmpty(response.ExecutedTransitionName))
                        {
                            ActivityDefinition from;
                            try
                            {
                                from = processInstance.CurrentActivity;
                            }
                            catch (ActivityNotFoundException)
                            {
                                //Empty activity name in ProcessInstance.
                                //In this case we also don't have the ExecutedTransitionName info
                                from = ActivityDefinition.Create(processInstance.CurrentActivityName, processInstance.GetParameter(DefaultDefinitions.ParameterCurrentState.Name).Value.ToString(), false, false, false, false, false, false, false);
                            }

                            // The target is looked up by the executed activity name from the
                            // response.
                            var to = processInstance.ProcessScheme.FindActivity(response.ExecutedActivityName);
                            // Log actions are queued on the outer stopwatch, so with logging
                            // disabled they are never registered.
                            stopwatch?.AddAction(args => LogTransition(processInstance, args, from, to));
                            stopwatch?.AddAction(args => LogActivitySetEnd(processInstance, args, to));

                            // This built transition only feeds the persistence update and the
                            // system parameters below.
                            var fakeTransition = TransitionDefinition.Create(from, to);
                            newCurrentActivity = to;
                            using (var stopwatchSetStateAndActivity = TryCreateStopwatch(processInstance))
                            {
                                stopwatchSetStateAndActivity?.AddAction(args => LogSetStateAlone(processInstance, args, from, to));
                                // The state write is skipped only when both history and state
                                // persistence are disabled on the target.
                                // DisablePersistTransitionHistory true with DisablePersistState
                                // false still writes; both true writes nothing. The SetState log
                                // entry is queued only when state persistence is on.
                                if (!newCurrentActivity.DisablePersistTransitionHistory || !newCurrentActivity.DisablePersistState)
                                {
                                    if (!newCurrentActivity.DisablePersistState)
                                    {
                                        stopwatchSetStateAndActivity?.AddAction(args => LogSetState(processInstance, args, processInstance.CurrentState, to));
                                    }

                                    await _runtimeOwner.PersistenceProvider.UpdatePersistenceStateAsync(processInstance, fakeTransition).ConfigureAwait(false);
                                }
                            }

                            // Computed now but applied to the instance only after fork
                            // subprocesses have been created.
                            newSystemParameters = GetSystemParametersToUpdateProcessInstance(fakeTransition);
                        }
                        else
                        {

                            // A named transition comes from the scheme, so its own From activity
                            // is used for logs and parameters rather than the instance's current
                            // activity.
                            var executedTransition = processInstance.ProcessScheme.FindTransition(response.ExecutedTransitionName);
                            newCurrentActivity = executedTransition.To;

                            stopwatch?.AddAction(args => LogTransition(processInstance, args, executedTransition.From, newCurrentActivity));
                            stopwatch?.AddAction(args => LogActivitySetEnd(processInstance, args, newCurrentActivity));
                            using (var stopwatchSetStateAndActivity = TryCreateStopwatch(processInstance))
                            {
                                stopwatchSetStateAndActivity?.AddAction(args => LogSetStateAlone(processInstance, args, executedTransition.From, newCurrentActivity));
                                // Same rule as the directly executed branch: a write happens
                                // unless both persistence flags are disabled on the target.
                                if (!newCurrentActivity.DisablePersistTransitionHistory || !newCurrentActivity.DisablePersistState)
                                {
                                    if (!newCurrentActivity.DisablePersistState)
                                    {
                                        stopwatchSetStateAndActivity?.AddAction(args => LogSetState(processInstance, args, processInstance.CurrentState, newCurrentActivity));
                                    }

                                    await _runtimeOwner.PersistenceProvider.UpdatePersistenceStateAsync(processInstance, executedTransition).ConfigureAwait(false);
                                }
                            }

                            newSystemParameters = GetSystemParametersToUpdateProcessInstance(executedTransition);
                        }

                        // Process parameters are saved after the state update unless the target
                        // activity disables parameter persistence.
                        if (!newCurrentActivity.DisablePersistParameters)
                        {
                            await _runtimeOwner.PersistenceProvider.SavePersistenceParametersAsync(processInstance).ConfigureAwait(false);
                        }

                        // Only under the Throw handling mode is the token checked at this point;
                        // in other modes a cancellation does not stop the loop here.
                        if (_runtimeOwner.Settings.CancellationTokenHandling == CancellationTokenHandling.Throw)
                        {
                            token.ThrowIfCancellationRequested(); //if any handler cancels the execution, we break the execution and throw an exception
                        }
                        
                        //create a new subprocess instances if needed
                        var forkTransitions = processInstance.ProcessScheme.GetAutoTransitionForActivity(newCurrentActivity, ForkTransitionSearchType.Fork).ToList(); //always create subprocess for fork first
                        // These non-fork automatic transitions of the new activity decide whether
                        // the loop continues.
                        var autoTransitions = processInstance.ProcessScheme.GetAutoTransitionForActivity(newCurrentActivity, ForkTransitionSearchType.NotFork).ToList();

                        // Fork subprocesses are started before the system parameters are applied
                        // and before the break request is checked, so a break still leaves the
                        // forks running.
                        if (forkTransitions.Any())
                        {
                            await ChooseTransitionAndCreateSubprocess(forkTransitions, processInstance, token).ConfigureAwait(false);
                        }
                        
                        // The system parameters (current, previous and direction-specific activity
                        // and state) are applied only now.
                        processInstance.AddParameters(newSystemParameters);

                        // A break stops the loop after this step. ProcessBreakRequest may move the
                        // process to another activity, and when it has no activity to set, nothing
                        // further happens.
                        if (processInstance.BreakRequestToken.BreakExecution)
                        {
                            await ProcessBreakRequest(processInstance, token).ConfigureAwait(false);
                            break;
                        }

                        // The activity has no automatic transitions, so the process rests here.
                        // Name and state are set explicitly from the new activity and the executed
                        // activity state before timers and status are settled.
                        if (!autoTransitions.Any())
                        {
                            processInstance.CurrentActivityName = newCurrentActivity.Name;
                            processInstance.CurrentState = processInstance.ExecutedActivityState;

                            await CheckSubprocesses(processInstance).ConfigureAwait(false);

                            if (timerManager != null)
                            {
                                await timerManager.ClearAndRegisterTimersAsync(processInstance).ConfigureAwait(false);
                            }

                            await _runtimeOwner.ProcessHandlerManager.InvokeHandlersAsync(_runtimeOwner, processInstance, CallSite.BeforeSetIdledOrFinalized, token).ConfigureAwait(false);

                            await _runtimeOwner.SetIdledOrFinalizedStatusAsync(processInstance, newCurrentActivity).ConfigureAwait(false);

                            // The final event here is raised with true in both modes.
                            await _runtimeOwner.InvokeProcessActivityChangedAsync(new ProcessActivityChangedEventArgs(
                                processInstance,
                                true), token).ConfigureAwait(false);

                            // In deferred mode, resting at a non-final activity stores a true
                            // flag, so a later call that finds nothing to run does not raise the
                            // event again. The flag is set back to false on the next automatic
                            // step.
                            if (disableMultipleProcessActivityChanged && !processInstance.CurrentActivity.IsFinal)
                            {
                                processInstance.AddParameter(ParameterDefinition.Create(DefaultDefinitions.ParameterProcessActivityChangedSent, true));
                            }

                            break;
                        }

                        // Deferred mode stores a cloned snapshot and a false flag, so the next
                        // iteration or call raises one event for the whole chain. Normal mode
                        // raises an intermediate event with false after every step.
                        if (disableMultipleProcessActivityChanged)
                        {
                            processInstance.AddParameter(ParameterDefinition.Create(DefaultDefinitions.ParameterProcessActivityChangedSent, false));
                            processInstance.AddParameter(ParameterDefinition.Create(DefaultDefinitions.ParameterPreviousProcessInstance, processInstance.Clone()));
                        }
                        else
                        {
                            await _runtimeOwner.InvokeProcessActivityChangedAsync(new ProcessActivityChangedEventArgs(
                                processInstance,
                                false), token).ConfigureAwait(false);
                        }

                        // The existence check runs on every (ProcessExistenceCheckIterationsCount
                        // + 1)-th automatic step. With a setting of 3, the counter goes 1, 2, 3,
                        // and the fourth step resets it to 0 and queries storage. A setting of 0
                        // checks every step. A missing process ends the loop silently.
                        if (processExistingCheckIterations < _runtimeOwner.Settings.ProcessExistenceCheckIterationsCount)
                        {
                            processExistingCheckIterations++;
                        }
                        else
                        {
                            processExistingCheckIterations = 0;
                            var exists = await _runtimeOwner.IsProcessExistsAsync(processInstance.ProcessId).ConfigureAwait(false);
                            if (!exists)
                            {
                                break;
                            }
                        }

                        // The next iteration runs all of the new activity's non-fork automatic
                        // transitions as one request.
                        var parameters = new List<ExecutionRequestParameters>();
                        parameters.AddRange(autoTransitions.Select(ExecutionRequestParameters.Create));

                        currentRequest = ExecutionRequest.CreateExecutionRequest(processInstance, parameters);
                    }
                    catch (ActivityNotFoundException)
                    {
                        //If the ActivityNotFoundException occurs while executing a multithreaded branch server process can over-set the status with InMemory status.
                        //However, InMemory status can write after DB status. Thus we always write DB status to be safe.
                        await _runtimeOwner.SetProcessNewStatusAsync(processInstance, ProcessStatus.Terminated).ConfigureAwait(false);

                        break;
                    }
                    catch (Exception exception)
                    {
                        // If the instance is null, the original exception is rethrown unchanged.
                        if (processInstance == null) //this is very rare situation. In fact, it is the case when the process was finalized in the first activity.
                        {
                            throw;
                        }

                        // The status to write is chosen by the instance itself. The error
                        // parameters are recorded before the status is set, and the wrapper
                        // carries true so outer handlers do not overwrite the status.
                        var status = await processInstance.DetermineTerminatedOrErrorStatusToSetAsync().ConfigureAwait(false);
                        await processInstance.SetLastErrorParametersAsync(exception).ConfigureAwait(false);
                        await _runtimeOwner.SetProcessNewStatusAsync(processInstance, status).ConfigureAwait(false);

                        throw new ProcessExecutionException($"Error Execution Complete Workflow Id={processInstance.ProcessId}", exception, true);
                    }
                }
            }

            return wasExecuted;
        }

        /// <summary>
        /// Writes the StartExecution log entry for a step, stamped with the stopwatch start time.
        /// </summary>
        private void LogTransition(ProcessInstance processInstance, DisposableStopwatchArgs args, ActivityDefinition fromActivity, ActivityDefinition toActivity)
        {
            var message = "Start execution from `" + fromActivity.Name + "` to `" + toActivity.Name + "`.";
            var parameters = new Dictionary<string, object>()
            {
                {"RuntimeId", _runtimeOwner.Id},
                {"TenantId", processInstance.TenantId},
                {"IdentityId", processInstance.IdentityId},
                {"ImpersonatedIdentityId", processInstance.ImpersonatedIdentityId},
                {"SchemeCode", processInstance.SchemeCode},
                {"CurrentActivityName", fromActivity.Name},
                {"EventType", HelperEnum.Name(ActivityExecutionEventType.StartExecution)}
            };
            if (processInstance.IsSubprocess)
            {
                parameters.Add("ProcessId", processInstance.ProcessId);
                parameters.Add("IsSubprocess", processInstance.IsSubprocess);
            }

            _runtimeOwner.TryLogProcess(processInstance.RootProcessId, message, parameters, args.StartTime);
        }

        /// <summary>
        /// Writes the EndExecution log entry with the elapsed milliseconds, stamped with the
        /// stopwatch end time.
        /// </summary>
        private void LogActivitySetEnd(ProcessInstance processInstance, DisposableStopwatchArgs args, ActivityDefinition activity)
        {
            var message = $"End execution `{activity.Name}`. Finished in {args.During}ms.";
            var parameters = new Dictionary<string, object>()
            {
                {"RuntimeId", _runtimeOwner.Id},
                {"TenantId", processInstance.TenantId},
                {"IdentityId", processInstance.IdentityId},
                {"ImpersonatedIdentityId", processInstance.ImpersonatedIdentityId},
                {"SchemeCode", processInstance.SchemeCode},
                {"CurrentActivityName", activity.Name},
                {"EventType", HelperEnum.Name(ActivityExecutionEventType.EndExecution)}
            };
            if (processInstance.IsSubprocess)
            {
                parameters.Add("ProcessId", processInstance.ProcessId);
                parameters.Add("IsSubprocess", processInstance.IsSubprocess);
            }

            _runtimeOwner.TryLogProcess(processInstance.RootProcessId, message, parameters, args.EndTime);
        }

        /// <summary>
        /// Writes the SetState log entry. The old state is whatever the caller passes when the
        /// queued action runs; the new state is the target activity's state.
        /// </summary>
        private void LogSetState(ProcessInstance processInstance, DisposableStopwatchArgs args, string oldState, ActivityDefinition toActivity)
        {
            var message = $"Change state from '{oldState}' to '{toActivity.State}'. Finished in {args.During}ms.";
            var parameters = new Dictionary<string, object>()
            {
                {"RuntimeId", _runtimeOwner.Id},
                {"TenantId", processInstance.TenantId},
                {"IdentityId", processInstance.IdentityId},
                {"ImpersonatedIdentityId", processInstance.ImpersonatedIdentityId},
                {"SchemeCode", processInstance.SchemeCode},
                {"CurrentActivityName", toActivity.Name},
                {"EventType", HelperEnum.Name(ActivityExecutionEventType.SetState)}
            };
            if (processInstance.IsSubprocess)
            {
                parameters.Add("ProcessId", processInstance.ProcessId);
                parameters.Add("IsSubprocess", processInstance.IsSubprocess);
            }

            _runtimeOwner.TryLogProcess(processInstance.RootProcessId, message, parameters, args.EndTime);
        }

        /// <summary>
        /// Writes the SetActivity log entry for the activity change.
        /// </summary>
        private void LogSetStateAlone(ProcessInstance processInstance, DisposableStopwatchArgs args, ActivityDefinition fromActivity, ActivityDefinition toActivity)
        {
            // Sub-millisecond durations print as "< 1"; for example, During = 0 gives "Finished in
            // < 1ms".
            var during = args.During < 1 ? "< 1" : args.During.ToString();
            var message = "Change activity from '" + fromActivity.Name + "' to '" + toActivity.Name + "'. Finished in " + during + "ms.";
            var parameters = new Dictionary<string, object>()
            {
                {"RuntimeId", _runtimeOwner.Id},
                {"TenantId", processInstance.TenantId},
                {"IdentityId", processInstance.IdentityId},
                {"ImpersonatedIdentityId", processInstance.ImpersonatedIdentityId},
                {"SchemeCode", processInstance.SchemeCode},
                {"CurrentActivityName", toActivity.Name},
                {"EventType", HelperEnum.Name(ActivityExecutionEventType.SetActivity)}
            };
            if (processInstance.IsSubprocess)
            {
                parameters.Add("ProcessId", processInstance.ProcessId);
                parameters.Add("IsSubprocess", processInstance.IsSubprocess);
            }

            _runtimeOwner.TryLogProcess(processInstance.RootProcessId, message, parameters, args.EndTime);
        }

        /// <summary>
        /// Returns null when the instance has logging disabled. Callers rely on using over null and
        /// on ?. calls, so no timing or log work happens then.
        /// </summary>
        private DisposableStopwatch TryCreateStopwatch(ProcessInstance instance, Action<DisposableStopwatchArgs> action = null)
        {
            if (!instance.LogEnabled)
            {
                return null;
            }

            return new DisposableStopwatch(action);
        }

        /// <summary>
        /// Increments and returns the step counter, throwing once it passes
        /// MaxNumberOfPerformedActivities. For example, with a limit of 100 the 101st call throws.
        /// A limit of 0 or less disables the check, and the counter is returned unchanged.
        /// </summary>
        private long AssertExecutionCounter(long executionCounter, ProcessInstance processInstance)
        {
            if (_runtimeOwner.Settings.MaxNumberOfPerformedActivities > 0)
            {
                executionCounter++;
                if (executionCounter > _runtimeOwner.Settings.MaxNumberOfPerformedActivities)
                {
                    throw new Exception($"The limit ({_runtimeOwner.Settings.MaxNumberOfPerformedActivities}) of activities execution was reached. Check the {(processInstance.ProcessScheme).Name} scheme for infinite loops.");
                }
            }

            return executionCounter;
        }

        /// <summary>
        /// Builds the system parameters that record where a transition moved the process.
        /// CurrentActivity and PreviousActivity are always added; state entries are added only when
        /// the activity has a state. Example: A (state S1) to B (no state), Direct, gives
        /// CurrentActivity=B, PreviousActivity=A, PreviousState=S1, PreviousActivityForDirect=A and
        /// PreviousStateForDirect=S1, with no CurrentState entry.
        /// </summary>
        private List<ParameterDefinitionWithValue> GetSystemParametersToUpdateProcessInstance(TransitionDefinition executedTransition)
        {
            var result = new List<ParameterDefinitionWithValue>();

            if (!String.IsNullOrEmpty(executedTransition.To.State))
            {
                result.Add(ParameterDefinition.Create(DefaultDefinitions.ParameterCurrentState, executedTransition.To.State));
            }

            result.Add(ParameterDefinition.Create(DefaultDefinitions.ParameterCurrentActivity, executedTransition.To.Name));
            result.Add(ParameterDefinition.Create(DefaultDefinitions.ParameterPreviousActivity, executedTransition.From.Name));

            if (!String.IsNullOrEmpty(executedTransition.From.State))
            {
                result.Add(ParameterDefinition.Create(DefaultDefinitions.ParameterPreviousState, executedTransition.From.State));
            }

            // Only Direct and Reverse transitions record direction-specific previous values; any
            // other classifier adds neither pair.
            if (executedTransition.Classifier == TransitionClassifier.Direct)
            {

                result.Add(ParameterDefinition.Create(DefaultDefinitions.ParameterPreviousActivityForDirect, executedTransition.From.Name));

                if (!String.IsNullOrEmpty(executedTransition.From.State))
                {

                    result.Add(ParameterDefinition.Create(DefaultDefinitions.ParameterPreviousStateForDirect, executedTransition.From.State));
                }
            }
            else if (executedTransition.Classifier == TransitionClassifier.Reverse)
            {

                result.Add(ParameterDefinition.Create(DefaultDefinitions.ParameterPreviousActivityForReverse, executedTransition.From.Name));

                if (!String.IsNullOrEmpty(executedTransition.From.State))
                {

                    result.Add(ParameterDefinition.Create(DefaultDefinitions.ParameterPreviousStateForReverse, executedTransition.From.State));
                }
            }

            return result;
        }

        /// <summary>
        /// Acts only when the break request names an activity to go to. The token is cleared first,
        /// so the nested ExecuteFullAsync run does not see the same break and stop again. The
        /// nested call keeps the identities, does not set Running and does not reload state.
        /// </summary>
        private async Task ProcessBreakRequest(ProcessInstance processInstance, CancellationToken token)
        {
            var activityToSet = processInstance.BreakRequestToken.ActivityToSetAfterExecution;
            if (activityToSet != null)
            {
                processInstance.ClearBreakRequestToken();
                await SetActivityWithExecutionAsync(processInstance.IdentityId, processInstance.ImpersonatedIdentityId, new Dictionary<string, object>(), activityToSet, processInstance, true, token, null, null, true).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Records the error on the instance and picks a default status. Terminated is used when no
        /// way forward remains; Error is used when command or timer transitions out of the current
        /// activity are still usable. A workflow-error handler may then change the status, suppress
        /// the throw or choose an activity. The status is written, that activity is run if one was
        /// chosen, and the error is thrown unless suppressed.
        /// </summary>
        private async Task ProcessErrorResponseAsync(ExecutionResponse response, ProcessInstance processInstance, CancellationToken token)
        {
            var executionErrorParameters = response as ExecutionResponseError;
            var exception = executionErrorParameters?.Exception ?? new Exception($"Error Execution Complete Workflow Id={processInstance.ProcessId}");
            
            await processInstance.SetLastErrorParametersAsync(exception).ConfigureAwait(false);

            var defaultStatus = ProcessStatus.Terminated;

            var allCommandOrTimerTransitions = processInstance
                .ProcessScheme.GetCommandTransitions(processInstance.CurrentActivity, ForkTransitionSearchType.NotFork)
                .Union(processInstance.ProcessScheme.GetTimerTransitionForActivity(processInstance.CurrentActivity, ForkTransitionSearchType.NotFork))
                .ToList();

            // The timer that just fired is removed, so a failing timer does not count as a
            // remaining way out.
            if (!string.IsNullOrEmpty(processInstance.ExecutedTimer))
            {
                allCommandOrTimerTransitions = allCommandOrTimerTransitions.Where(t => t.Trigger?.Timer?.Name != processInstance.ExecutedTimer).ToList();
            }

            // Persisted timers are fetched only when a timer transition is still a candidate. A
            // timer transition counts only if its named timer is registered for the process; a
            // transition with no timer name is dropped.
            if (allCommandOrTimerTransitions.Any(t => t.Trigger?.Type == TriggerType.Timer))
            {
                var timers = (await _runtimeOwner.PersistenceProvider.GetTimersForProcessAsync(processInstance.ProcessId).ConfigureAwait(false)).Select(t => t.Name).ToList();
                allCommandOrTimerTransitions = allCommandOrTimerTransitions
                    .Where(t => t.Trigger?.Type != TriggerType.Timer || (!string.IsNullOrEmpty(t.Trigger?.Timer?.Name) && timers.Contains(t.Trigger?.Timer?.Name)))
                    .ToList();
            }

            // Example: a failed activity with an Approve command transition gives Error. The same
            // activity with no commands and only an unregistered timer gives Terminated.
            if (allCommandOrTimerTransitions.Any())
            {
                defaultStatus = ProcessStatus.Error;
            }

            // The failed transition is looked up only when the error response names one; otherwise
            // the handler receives null.
            var executionTransition = !string.IsNullOrEmpty(executionErrorParameters?.ExecutedTransitionName)
                ? processInstance.ProcessScheme.FindTransition(executionErrorParameters.ExecutedTransitionName)
                : null;

            var workflowErrorEventArgs = new WorkflowErrorEventArgs(processInstance, defaultStatus, executionTransition, exception);
            await _runtimeOwner.InvokeOnWorkflowErrorAsync(workflowErrorEventArgs, token).ConfigureAwait(false);

            //user has could changed the state
            defaultStatus = workflowErrorEventArgs.ProcessStatus;
            var suppressThrow = workflowErrorEventArgs.SuppressThrow;
            var activityToSet = workflowErrorEventArgs.ActivityToSet;

            // The status is written before any handler-chosen activity is run.
            await _runtimeOwner.SetProcessNewStatusAsync(processInstance, defaultStatus).ConfigureAwait(false);

            if (activityToSet != null)
            {
                // Identities are passed as null and doNotSetRunningStatus as false, so the process
                // is set to Running again, and the stored state is not reloaded before running the
                // chosen activity.
                await SetActivityWithExecutionAsync(null, null, new Dictionary<string, object>(), activityToSet, processInstance, false, token, null, null, true).ConfigureAwait(false);
            }


            // The thrown exception carries true, so callers' handlers do not replace the status
            // that was just written.
            if (!suppressThrow)
            {
                throw new ProcessExecutionException($"Error while executing implementation of {processInstance?.ExecutedActivity?.Name} activity of the process, ProcessId={processInstance?.ProcessId}", exception, true);
            }
        }

        /// <summary>
        /// Drops child subprocesses whose scheme lists allowed activities that exclude the parent's
        /// current activity. Children whose instance cannot be found are skipped, and a scheme with
        /// null AllowedActivities never causes a drop. If the parent has no node in the tree,
        /// nothing is checked.
        /// </summary>
        private async Task CheckSubprocesses(ProcessInstance processInstance)
        {
            var processTree = await _runtimeOwner.GetProcessInstancesTreeAsync(processInstance).ConfigureAwait(false);

            var node = processTree.GetNodeById(processInstance.ProcessId);
            if (node == null)
            {
                return;
            }

            var children = node.Children.ToList();

            var instancesToDrop = new List<ProcessInstance>();
            if (children.Any())
            {
                foreach (var child in children)
                {
                    ProcessInstance instance = null;
                    try
                    {
                        instance = await _runtimeOwner.Builder.GetProcessInstanceAsync(child.Id).ConfigureAwait(false);
                    }
                    catch (ProcessNotFoundException)
                    {
                    }

                    // Example: a child whose allowed activities are {Review, Approve} is dropped
                    // once the parent moves to Archive.
                    if (instance != null && instance.ProcessScheme.AllowedActivities != null && !instance.ProcessScheme.AllowedActivities.Contains(processInstance.CurrentActivityName))
                    {
                        instancesToDrop.Add(instance);
                    }

                    instance = null;
                }
            }

            if (instancesToDrop.Any())
            {
                // All dropped children are removed in one call that also receives the tree just
                // loaded.
                await _runtimeOwner.DropProcessesAsync(instancesToDrop.Select(i => i.ProcessId).ToList(), processTree).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Always transitions each spawn a subprocess directly. The other fork transitions are
        /// evaluated through the executor with actions cleared, and only the one transition it
        /// reports taking spawns a subprocess. The tree is loaded only when there is something to
        /// spawn. Returns true when the set of child ids under this process changed. For example,
        /// {a} becoming {a, b} gives true, while a spawn skipped for a duplicate name gives false.
        /// </summary>
        private async Task<bool> ChooseTransitionAndCreateSubprocess(List<TransitionDefinition> forkTransitions, ProcessInstance processInstance, CancellationToken token, ProcessInstancesTree tree = null)
        {
            var always = forkTransitions.Where(t => t.IsAlwaysTransition).ToList();
            var autoTransitions = forkTransitions.Where(t => !t.IsAlwaysTransition).ToList();

            //don't load the tree if it is not needed
            if (tree == null && (always.Any() || autoTransitions.Any()))
            {
                var processTree = await _runtimeOwner.GetProcessInstancesTreeAsync(processInstance).ConfigureAwait(false);

                tree = processTree;
            }


            // Snapshot of the child ids before spawning; an empty list is used when there is no
            // tree or node.
            var oldTreeChildren = tree?.GetNodeById(processInstance.ProcessId)?.Children?.Select(c => c.Id).ToList() ?? new List<Guid>();

            if (always.Any())
            {
                await CreateSubprocessesAsync(processInstance, always, token, tree).ConfigureAwait(false);
            }

            if (autoTransitions.Any())
            {
                var parameters = new List<ExecutionRequestParameters>();
                parameters.AddRange(autoTransitions.Select(ExecutionRequestParameters.Create));
                parameters.ForEach(p => p.Methods = null); //we don't need actions even if they are defined, nor a custom activity

                var request = ExecutionRequest.CreateExecutionRequest(processInstance, parameters);

                var response = await _activityExecutor.Execute(request, token).ConfigureAwait(false);

                // An error response throws from PreExecuteProcessResponse, and an empty one spawns
                // nothing.
                if (!PreExecuteProcessResponse(response))
                {
                    var transitions = new List<TransitionDefinition>() { processInstance.ProcessScheme.FindTransition(response.ExecutedTransitionName) };
                    await CreateSubprocessesAsync(processInstance, transitions, token, tree).ConfigureAwait(false);
                }
            }

            var newTreeChildren = tree?.GetNodeById(processInstance.ProcessId)?.Children?.Select(c => c.Id).ToList() ?? new List<Guid>();

            // Both id lists are sorted before comparing, so only membership counts, not order.
            return !oldTreeChildren.OrderBy(id => id).SequenceEqual(newTreeChildren.OrderBy(id => id)); 
        }

        /// <summary>
        /// Loads the tree if none was given and creates the subprocesses one after another in
        /// transition order; an exception stops the remaining transitions.
        /// </summary>
        private async Task CreateSubprocessesAsync(ProcessInstance processInstance, List<TransitionDefinition> transitions, CancellationToken token, ProcessInstancesTree processInstancesTree = null)
        {
            if (processInstancesTree == null)
            {
                processInstancesTree = await _runtimeOwner.GetProcessInstancesTreeAsync(processInstance).ConfigureAwait(false);
            }

            foreach (var transition in transitions)
            {
                await CreateSubprocess(processInstance, transition, token, processInstancesTree).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Creates and starts one subprocess under the parent's tree node. The id is a new Guid, or
        /// the transition's SubprocessId after substitution, which must parse as a Guid. The name
        /// comes from the scheme's subprocess-name getter, and a name already present under the
        /// parent means nothing is created. The node is added before creation and removed again if
        /// any later step throws. Afterwards the child is initialized, saved, set Initialized and
        /// run through MultiThreadProcessExecutor like a root process.
        /// </summary>
        private async Task CreateSubprocess(ProcessInstance parentProcessInstance, TransitionDefinition startTransition, CancellationToken token, ProcessInstancesTree processInstancesTree)
        {
            var parentId = parentProcessInstance.ProcessId;

            Guid newSubprocessId;

            // Example: an empty SubprocessId yields a fresh Guid. A substituted value that is not
            // a Guid, such as "order-7", throws before anything is added to the tree.
            if (String.IsNullOrWhiteSpace(startTransition.SubprocessId))
            {
                newSubprocessId = Guid.NewGuid();
            }
            else
            {
                (var value, _) = await SubstitutionsProcessor.SubstituteAsync(startTransition.SubprocessId, parentProcessInstance).ConfigureAwait(false);

                if (!Guid.TryParse(value, out newSubprocessId))
                {
                    throw new Exception($"The Subprocess Id value obtained after substitution: \"{value}\" cannot be parsed into a Guid. Transition {startTransition.Name}.");
                }
            }
            
            var parent = processInstancesTree.GetNodeById(parentId);

            var schemeSubprocessNameGetter =
                (await ExpressionsUtils.GeSubprocessNameGetterInvokerAsync(_runtimeOwner, parentProcessInstance.ProcessScheme).ConfigureAwait(false));
            var definedSubprocessName =
                await schemeSubprocessNameGetter.GetSubprocessNameAsync(startTransition, parentProcessInstance).ConfigureAwait(false);

            // Enforces at most one child per defined name under a parent, so the same fork firing
            // twice does not duplicate the subprocess.
            if (parent.HaveChildWithName(definedSubprocessName))
            {
                return;
            }

            var instancesTree = new ProcessInstancesTree(newSubprocessId, definedSubprocessName, startTransition.Name);
            //Because of AnotherThread creation we need to add the tree here to prevent ProcessLockedException on loading 
            parent.AddChild(instancesTree);

            try
            {
                var processInstance = await _runtimeOwner.Builder.CreateNewSubprocessAsync(newSubprocessId, parentProcessInstance, startTransition).ConfigureAwait(false);

                if (startTransition.SubprocessStartupType != SubprocessStartupType.AnotherThread)
                {
                    // ImmutableList.Add returns a new list, so the parent's own chain is left
                    // untouched. With ancestors [G] and parent P, the child gets [G, P].
                    // Subprocesses started in another thread get no chain here.
                    processInstance.ParentProcesses = parentProcessInstance.ParentProcesses?.Add(parentProcessInstance) ?? ImmutableList.Create(parentProcessInstance);
                }

                await _runtimeOwner.PersistenceProvider.InitializeProcessAsync(processInstance).ConfigureAwait(false);
                await _runtimeOwner.PersistenceProvider.SavePersistenceParametersAsync(processInstance).ConfigureAwait(false);
                await _runtimeOwner.SetProcessNewStatusAsync(processInstance, ProcessStatus.Initialized).ConfigureAwait(false);

                await MultiThreadProcessExecutor.ExecuteAsync(_runtimeOwner, processInstance, ProcessStatus.Running, startTransition, async () =>
                        startTransition.IsFork &&
                        startTransition.SubprocessStartupType == SubprocessStartupType.AnotherThread, async _ =>
                    {
                        await ExecuteCreatedProcessAsync(processInstance, processInstance.IdentityId, processInstance.ImpersonatedIdentityId, token, instancesTree).ConfigureAwait(false);
                    }).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Removes the node added above so that the tree does not keep a child whose
                // creation failed; the exception is then rethrown.
                parent.RemoveChild(instancesTree);
                throw;
            }
        }

        /// <summary>
        /// Positions a freshly created instance at the scheme's initial activity, sets the
        /// identities and marks it Running. If the initial activity has no implementation and no
        /// automatic or fork transitions, timers, handlers, the status and the events are settled
        /// at once. Otherwise it runs the initial activity alone, saves parameters, writes the
        /// initial history record, spawns fork subprocesses, and then follows the automatic
        /// transitions, handles a break request, or settles the status.
        /// </summary>
        public async Task ExecuteCreatedProcessAsync(ProcessInstance processInstance, string identityId, string impersonatedIdentityId, CancellationToken token, ProcessInstancesTree processInstancesTree = null)
        {
            using (TryCreateStopwatch(processInstance, args =>
            {
                var type = processInstance.IsSubprocess
                    ? ActivityExecutionEventType.InitializeSubProcess
                    : ActivityExecutionEventType.InitializeProcess;
                string message;
                switch (type)
                {
                    case ActivityExecutionEventType.InitializeProcess:
                        message = $"Initialize the process. Finished in {args.During}ms.";
                        break;
                    case ActivityExecutionEventType.InitializeSubProcess:
                        message = $"Initialize the subprocess. Finished in {args.During}ms.";
                        break;
                    default:
                        // Unreachable while type is derived only from IsSubprocess as above.
                        throw new InvalidOperationException();
                }

                var parameters = new Dictionary<string, object>()
                {
                    {"RuntimeId", _runtimeOwner.Id},
                    {"TenantId", processInstance.TenantId},
                    {"IdentityId", processInstance.IdentityId},
                    {"ImpersonatedIdentityId", processInstance.ImpersonatedIdentityId},
                    {"SchemeCode", processInstance.SchemeCode},
                    {"CurrentActivityName", processInstance.CurrentActivityName},
                    {"CurrentState", processInstance.CurrentState},
                    {"EventType", HelperEnum.Name(type)}
                };
                if (processInstance.IsSubprocess)
                {
                    parameters.Add("ProcessId", processInstance.ProcessId);
                    parameters.Add("IsSubprocess", processInstance.IsSubprocess);
                }

                _runtimeOwner.TryLogProcess(processInstance.RootProcessId, message, parameters, args.StartTime);
            }))
            {
                var executeRootActivity = processInstance.ProcessScheme.InitialActivity.HaveImplementation;

                var autoTransitions = processInstance.ProcessScheme.GetAutoTransitionForActivity(processInstance.ProcessScheme.InitialActivity, ForkTransitionSearchType.NotFork).ToList();
                var forkAutoTransitions = processInstance.ProcessScheme.GetAutoTransitionForActivity(processInstance.ProcessScheme.InitialActivity, ForkTransitionSearchType.Fork).ToList();

                processInstance.CurrentActivityName = processInstance.ProcessScheme.InitialActivity.Name;
                processInstance.CurrentState = processInstance.ProcessScheme.InitialActivity.State;
                processInstance.IdentityId = identityId;
                processInstance.ImpersonatedIdentityId = impersonatedIdentityId;

                var haveAutoTransitions = autoTransitions.Any();
                var haveForkAutoTransitions = forkAutoTransitions.Any();
                // Example: an initial activity without implementation but with one automatic
                // transition still counts as having execution.
                var haveExecution = executeRootActivity || haveAutoTransitions || haveForkAutoTransitions;

                await _runtimeOwner.SetProcessNewStatusAsync(processInstance, ProcessStatus.Running, !haveExecution).ConfigureAwait(false);

                try
                {
                    if (haveExecution)
                    {
                        // Runs only the initial activity; its automatic transitions are run
                        // separately below, after history and forks.
                        await ExecuteRootActivity(processInstance, token).ConfigureAwait(false);

                        await _runtimeOwner.PersistenceProvider.SavePersistenceParametersAsync(processInstance).ConfigureAwait(false);

                        await _runtimeOwner.PersistenceProvider.WriteInitialRecordToHistoryAsync(processInstance).ConfigureAwait(false);

                        //execute fork auto transitions for root, because we skip their execution in the ExecuteRootActivity
                        if (haveForkAutoTransitions)
                        {
                            await ChooseTransitionAndCreateSubprocess(forkAutoTransitions, processInstance, token, processInstancesTree).ConfigureAwait(false);
                        }

                        // Automatic transitions are skipped when the initial activity requested a
                        // break.
                        if (haveAutoTransitions && !processInstance.BreakRequestToken.BreakExecution)
                        {
                            processInstance.SetStartTransitionalProcessActivity(null);

                            // An activity-changed event with false is raised for the initial
                            // activity before the automatic chain starts.
                            await _runtimeOwner.InvokeProcessActivityChangedAsync(new ProcessActivityChangedEventArgs(
                                processInstance,
                                false), token).ConfigureAwait(false);

                            var parameters = new List<ExecutionRequestParameters>();

                            parameters.AddRange(autoTransitions.Select(ExecutionRequestParameters.Create));

                            await ExecuteFullAsync(ExecutionRequest.CreateExecutionRequest(processInstance, parameters), token).ConfigureAwait(false);
                        }
                        else if (processInstance.BreakRequestToken.BreakExecution && processInstance.BreakRequestToken.ActivityToSetAfterExecution != null)
                        {
                            await ProcessBreakRequest(processInstance, token).ConfigureAwait(false);
                        }
                        else
                        {
                            var timerManager = _runtimeOwner.TimerManager;
                            if (timerManager != null)
                            {
                                await timerManager.ClearAndRegisterTimersAsync(processInstance).ConfigureAwait(false);
                            }

                            await _runtimeOwner.ProcessHandlerManager.InvokeHandlersAsync(_runtimeOwner, processInstance, CallSite.BeforeSetIdledOrFinalized, token).ConfigureAwait(false);

                            await _runtimeOwner.SetIdledOrFinalizedStatusAsync(processInstance, processInstance.CurrentActivity).ConfigureAwait(false);

                            await _runtimeOwner.InvokeProcessActivityChangedAsync(new ProcessActivityChangedEventArgs(
                                processInstance,
                                true), token).ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        var timerManager = _runtimeOwner.TimerManager;
                        if (timerManager != null)
                        {
                            await timerManager.ClearAndRegisterTimersAsync(processInstance).ConfigureAwait(false);
                        }

                        await _runtimeOwner.ProcessHandlerManager.InvokeHandlersAsync(_runtimeOwner, processInstance, CallSite.BeforeSetIdledOrFinalized, token).ConfigureAwait(false);

                        // Example: a scheme whose initial activity is also final finishes as
                        // Finalized immediately; otherwise the process rests as Idled.
                        var targetStatus = processInstance.CurrentActivity.IsFinal
                            ? ProcessStatus.Finalized
                            : ProcessStatus.Idled;

                        await _runtimeOwner.SetProcessNewStatusAsync(processInstance, targetStatus, true).ConfigureAwait(false);

                        // A status-changed event from Initialized to the target is raised
                        // explicitly in this path.
                        await _runtimeOwner.InvokeProcessStatusChangedAsync(new ProcessStatusChangedEventArgs(processInstance.ProcessId, processInstance.IsSubprocess, ProcessStatus.Initialized, targetStatus)
                        {
                            ProcessInstance = processInstance,
                            SchemeCode = processInstance.ProcessScheme.Name,
                        }).ConfigureAwait(false);

                        await _runtimeOwner.InvokeProcessActivityChangedAsync(new ProcessActivityChangedEventArgs(
                            processInstance,
                            true), token).ConfigureAwait(false);
                    }
                }
                catch (ProcessExecutionException e)
                {
                    if (!e.ProcessStatusWasCorrectlySet)
                    {
                        await _runtimeOwner.SetProcessNewStatusAsync(processInstance, ProcessStatus.Idled).ConfigureAwait(false);
                    }

                    // Without any execution, the original exception is rethrown unwrapped after
                    // the status fix.
                    if (!haveExecution)
                    {
                        throw;
                    }

                    throw new ProcessExecutionException($"Create instance of the process, ProcessId={processInstance.ProcessId}, failed.", e, true);
                }
                catch (Exception ex)
                {
                    // Any other exception resets the status to Idled; when there was execution, it
                    // is wrapped in a plain Exception.
                    await _runtimeOwner.SetProcessNewStatusAsync(processInstance, ProcessStatus.Idled).ConfigureAwait(false);

                    if (!haveExecution)
                    {
                        throw;
                    }

                    throw new Exception($"Create instance of the process, ProcessId={processInstance.ProcessId}, failed.", ex);
                }
            }
        }

        /// <summary>
        /// Loads process parameters, then runs only the initial activity with an Always condition
        /// via a first-execution request. The returned bool is ignored. Error responses are already
        /// turned into a status and an exception inside ExecuteFirstOnlyAsync.
        /// </summary>
        private async Task ExecuteRootActivity(ProcessInstance processInstance, CancellationToken token)
        {
            await _runtimeOwner.PersistenceProvider.FillProcessParametersAsync(processInstance).ConfigureAwait(false);

            try
            {
                var rootActivityParameters = ExecutionRequestParameters.Create(processInstance.ProcessScheme.InitialActivity, new List<ConditionDefinition>() { ConditionDefinition.Always });

                await ExecuteFirstOnlyAsync(ExecutionRequest.CreateFirstExecutionRequest(processInstance, rootActivityParameters), token).ConfigureAwait(false);

            }
            catch (ProcessExecutionException e)
            {
                // Idled is written only if the inner failure had not set a status; the wrapper is
                // flagged so callers skip another write.
                if (!e.ProcessStatusWasCorrectlySet)
                {
                    await _runtimeOwner.SetProcessNewStatusAsync(processInstance, ProcessStatus.Idled).ConfigureAwait(false);
                }

                throw new ProcessExecutionException($"Error while executing initial activity of the process, ProcessId={processInstance.ProcessId}.", e, true);
            }
            catch (Exception ex)
            {
                await _runtimeOwner.SetProcessNewStatusAsync(processInstance, ProcessStatus.Idled).ConfigureAwait(false);

                throw new Exception($"Error while executing initial activity of the process, ProcessId={processInstance.ProcessId}.", ex);
            }
        }
        /// <summary>
        /// Moves the process to activityToSet and continues execution from there. It optionally
        /// writes Running, optionally reloads system and persisted parameters, applies the caller's
        /// parameters, defaults the command, sets identities, and then runs ExecuteFullAsync with
        /// an Always condition. Idled is written on failure only when this call was the one that
        /// wrote Running.
        /// </summary>
        public async Task SetActivityWithExecutionAsync(
            string identityId,
            string impersonatedIdentityId, 
            IDictionary<string, object> parameters, 
            ActivityDefinition activityToSet, 
            ProcessInstance processInstance, 
            bool doNotSetRunningStatus, 
            CancellationToken token, 
            List<string> persist, 
            List<string> implicitParameters, 
            bool dontLoadProcessState)
        {
            DisposableStopwatch stopwatch = null;

            // ProcessBreakRequest passes true because the process is already running inside an
            // execution loop.
            if (!doNotSetRunningStatus)
            {
                await _runtimeOwner.SetProcessNewStatusAsync(processInstance, ProcessStatus.Running).ConfigureAwait(false);
            }

            try
            {
                try
                {
                    // Callers that already hold loaded state, such as the error and break paths,
                    // pass true to skip reloading.
                    if (!dontLoadProcessState)
                    {
                        await _runtimeOwner.PersistenceProvider.FillSystemProcessParametersAsync(processInstance).ConfigureAwait(false);
                        await _runtimeOwner.PersistenceProvider.FillPersistedProcessParametersAsync(processInstance).ConfigureAwait(false);
                    }

                    // Created after loading state so that only the activity change is timed. It is
                    // disposed in the finally block, even on failure.
                    stopwatch = TryCreateStopwatch(processInstance, args =>
                    {
                        var logMessage = $"Set activity '{activityToSet.Name}' with state '{activityToSet.State}'." + $" Finished in {args.During}ms.";
                        var logParameters = new Dictionary<string, object>()
                        {
                            {"RuntimeId", _runtimeOwner.Id},
                            {"TenantId", processInstance.TenantId},
                            {"IdentityId", processInstance.IdentityId},
                            {"ImpersonatedIdentityId", processInstance.ImpersonatedIdentityId},
                            {"SchemeCode", processInstance.SchemeCode},
                            {"PreviousActivityName", processInstance.PreviousActivityName},
                            {"CurrentActivityName", processInstance.CurrentActivityName},
                            {"PreviousState", processInstance.PreviousState},
                            {"CurrentState", processInstance.CurrentState},
                            {"EventType", HelperEnum.Name(ActivityExecutionEventType.SetActivityWithExecution)}
                        };
                        if (processInstance.IsSubprocess)
                        {
                            logParameters.Add("ProcessId", processInstance.ProcessId);
                            logParameters.Add("IsSubprocess", processInstance.IsSubprocess);
                        }

                        _runtimeOwner.TryLogProcess(processInstance.RootProcessId, logMessage, logParameters, args.StartTime);
                    });

                    if (parameters != null)
                    {
                        foreach (KeyValuePair<string, object> parameter in parameters)
                        {
                            // Example: persist = ["A"], implicitParameters = ["B"] and parameters
                            // {A: 1, B: 2, C: 3} give A as a persistent normal parameter, B as a
                            // temporary implicit parameter stored as the string "2", and C as a
                            // temporary normal parameter.
                            bool toPersist = persist?.Contains(parameter.Key) == true;
                            bool implicitParameter = implicitParameters?.Contains(parameter.Key) == true;

                            var parameterPurpose = toPersist ? ParameterPurpose.Persistence : ParameterPurpose.Temporary;

                            if (implicitParameter)
                            {
                                processInstance.SetImplicitSerializedParameter(parameter.Key, parameter.Value?.ToString(), parameterPurpose);
                            }
                            else
                            {
                                processInstance.SetParameter(parameter.Key, parameter.Value, parameterPurpose);
                            }
                        }
                    }

                    // An existing command is kept; only an empty one is replaced by the set-state
                    // command name.
                    if (string.IsNullOrEmpty(processInstance.CurrentCommand))
                    {
                        processInstance.CurrentCommand = DefaultDefinitions.CommandSetState.Name;
                    }

                    // Identities are overwritten even with null values, as passed from the error
                    // path.
                    processInstance.IdentityId = identityId;
                    processInstance.ImpersonatedIdentityId = impersonatedIdentityId;
                }
                catch (Exception)
                {
                    // Failures while preparing parameters revert the status only when this call
                    // set Running.
                    if (!doNotSetRunningStatus)
                    {
                        await _runtimeOwner.SetProcessNewStatusAsync(processInstance, ProcessStatus.Idled).ConfigureAwait(false);
                    }

                    throw;
                }

                try
                {
                    // Passes null before ExecuteFullAsync runs from the target activity.
                    processInstance.SetStartTransitionalProcessActivity(null);

                    var executionParameters = ExecutionRequestParameters.Create(activityToSet, new List<ConditionDefinition>() { ConditionDefinition.Always });

                    await ExecuteFullAsync(ExecutionRequest.CreateExecutionRequest(processInstance, executionParameters), token).ConfigureAwait(false);
                }
                catch (ProcessExecutionException e)
                {
                    // A status is written only if the inner failure did not set one and this call
                    // set Running; otherwise the status is left as it is.
                    if (!e.ProcessStatusWasCorrectlySet && !doNotSetRunningStatus)
                    {
                        await _runtimeOwner.SetProcessNewStatusAsync(processInstance, ProcessStatus.Idled).ConfigureAwait(false);
                    }

                    throw new ProcessExecutionException($"Set activity {activityToSet?.Name} failed. ProcessId Id={processInstance.ProcessId}", e, true);
                }
                catch (Exception e)
                {
                    if (!doNotSetRunningStatus)
                    {
                        await _runtimeOwner.SetProcessNewStatusAsync(processInstance, ProcessStatus.Idled).ConfigureAwait(false);
                    }

                    throw new Exception($"Set activity {activityToSet?.Name} failed.ProcessId Id={processInstance.ProcessId}", e);
                }
            }
            finally
            {
                stopwatch?.Dispose();
            }
        }

        /// <summary>
        /// Interprets a response from a dry or condition-only run: true when nothing was executed,
        /// false when something was, and an exception for an error. The message names whichever of
        /// the activity and transition are known. For example, both known give "Activity:
        /// X,Transition: Y", and neither gives "unknown". The inner exception is attached when the
        /// error response carries one.
        /// </summary>
        private bool PreExecuteProcessResponse(ExecutionResponse response)
        {
            if (response.IsEmplty)
            {
                return true;
            }

            if (response.IsError)
            {
                var errorResponse = response as ExecutionResponseError;
                var err = errorResponse?.Exception;

                var executionInfo = new List<string>();

                if (!string.IsNullOrEmpty(errorResponse?.ExecutedActivityName))
                {
                    executionInfo.Add($"Activity: {errorResponse.ExecutedActivityName}");
                }

                if (!string.IsNullOrEmpty(errorResponse?.ExecutedTransitionName))
                {
                    executionInfo.Add($"Transition: {errorResponse.ExecutedTransitionName}");
                }

                var executionInfoText = executionInfo.Count == 0 ? "unknown" : string.Join(",", executionInfo);

                var msg = $"Error while pre executing process ProcessId={response.ProcessId} when executing {executionInfoText}";

                if (err == null)
                {
                    throw new Exception(msg);
                }

                throw new Exception(msg, err);
            }

            return false;
        }

        /// <summary>
        /// Holds the latest actor-source transition across the FillExecutionRequestParametersAsync
        /// calls of one PreExecuteAsync run, so actors found at one step carry into later automatic
        /// steps.
        /// </summary>
        private class PreExecutionContext
        {
            public TransitionDefinition TransitionForActors { get; set; }
            
            /// <summary>
            /// Becomes true at the first command or restricted transition and stays true for the
            /// rest of the run, because the property is only ever assigned non-null transitions.
            /// </summary>
            public bool HaveTransitionForActors
            {
                get { return TransitionForActors != null; }
            }
        }
    }
}
