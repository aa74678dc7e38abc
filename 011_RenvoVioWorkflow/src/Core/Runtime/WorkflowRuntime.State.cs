using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Execution;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Model.ApprovalMap;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Utils;

namespace RenvoVio.Workflow.Core.Runtime
{
    public sealed partial class WorkflowRuntime
    {
        private SubprocessManager _subprocessManager;

        /// <summary>
        /// Merges finalized subprocesses into their parents; created on first use.
        /// </summary>
        private SubprocessManager SubprocessMerger
        {
            get
            {
                if (_subprocessManager == null)
                {
                    Interlocked.CompareExchange(ref _subprocessManager, new SubprocessManager(this), null);
                }

                return _subprocessManager;
            }
        }

        #region Status

        /// <summary>
        /// Writes the status to persistence: Initialized, Running, Idled and Finalized through their
        /// own persistence calls (setting Running fails with ImpossibleToSetStatusException when
        /// the process is already Running, which is how a process is locked), any other status
        /// without a check. Then OnProcessStatusChangedAsync is raised if the stored status really
        /// changed, unless suppressEvent is true; a caller that suppresses the event may raise one
        /// for several changes itself.
        /// </summary>
        public async Task SetProcessNewStatusAsync(ProcessInstance processInstance, ProcessStatus newStatus, bool suppressEvent = false)
        {
            if (processInstance == null)
                throw new ArgumentNullException(nameof(processInstance));
            if (newStatus == null)
                throw new ArgumentNullException(nameof(newStatus));

            // The old status is read only when someone is told about the change.
            var notify = !suppressEvent && OnProcessStatusChangedAsync != null;
            var oldStatus = notify ? await GetStoredStatusOrUnknownAsync(processInstance.ProcessId).ConfigureAwait(false) : ProcessStatus.Unknown;

            if (newStatus == ProcessStatus.Initialized)
            {
                await PersistenceProvider.SetWorkflowInitializedAsync(processInstance).ConfigureAwait(false);
            }
            else if (newStatus == ProcessStatus.Running)
            {
                await PersistenceProvider.SetWorkflowRunningAsync(processInstance).ConfigureAwait(false);
            }
            else if (newStatus == ProcessStatus.Idled)
            {
                await PersistenceProvider.SetWorkflowIdledAsync(processInstance).ConfigureAwait(false);
            }
            else if (newStatus == ProcessStatus.Finalized)
            {
                await PersistenceProvider.SetWorkflowFinalizedAsync(processInstance).ConfigureAwait(false);
            }
            else
            {
                await PersistenceProvider.SetProcessStatusAsync(processInstance.ProcessId, newStatus).ConfigureAwait(false);
            }

            LogDebugIfLoggerExists($"Process status set to {newStatus}.", new Dictionary<string, string>
            {
                { WorkflowLoggingKeys.RuntimeId, Id },
                { "ProcessId", processInstance.ProcessId.ToString("D") },
                { "RootProcessId", processInstance.RootProcessId.ToString("D") },
                { "ProcessStatus", newStatus.Name }
            });

            if (notify && oldStatus != newStatus)
            {
                await InvokeProcessStatusChangedAsync(new ProcessStatusChangedEventArgs(processInstance.ProcessId, processInstance.IsSubprocess, oldStatus, newStatus)
                {
                    ProcessInstance = processInstance,
                    SchemeCode = processInstance.ProcessScheme?.Name
                }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Finalized when the activity is final, Idled otherwise. A subprocess that reaches a final
        /// activity is then merged into its parent process, which continues from the activity the
        /// subprocess ended in.
        /// </summary>
        public async Task SetIdledOrFinalizedStatusAsync(ProcessInstance processInstance, ActivityDefinition activity)
        {
            if (processInstance == null)
                throw new ArgumentNullException(nameof(processInstance));
            if (activity == null)
                throw new ArgumentNullException(nameof(activity));

            if (!activity.IsFinal)
            {
                await SetProcessNewStatusAsync(processInstance, ProcessStatus.Idled).ConfigureAwait(false);
                return;
            }

            await SetProcessNewStatusAsync(processInstance, ProcessStatus.Finalized).ConfigureAwait(false);

            if (processInstance.ParentProcessId.HasValue)
            {
                await SubprocessMerger.MergeSubprocessIntoParentAsync(processInstance).ConfigureAwait(false);
            }
        }

        private async Task<ProcessStatus> GetStoredStatusOrUnknownAsync(Guid processId)
        {
            try
            {
                return await PersistenceProvider.GetInstanceStatusAsync(processId).ConfigureAwait(false) ?? ProcessStatus.Unknown;
            }
            catch (StatusNotDefinedException)
            {
                // A process being created has no status record yet.
                return ProcessStatus.Unknown;
            }
        }

        #endregion

        #region State and activity

        /// <summary>
        /// Moves the process to the set-state activity of the state (the first activity marked for
        /// set state with that state) and executes it, as SetActivityWithExecutionAsync does.
        /// Throws ActivityNotFoundException when the scheme has no such activity.
        /// </summary>
        public async Task SetStateAsync(SetStateParams setStateParams, CancellationToken token = default)
        {
            if (setStateParams == null)
                throw new ArgumentNullException(nameof(setStateParams));
            if (string.IsNullOrEmpty(setStateParams.StateName))
                throw new ArgumentNullException(nameof(setStateParams.StateName));

            var processInstance = await Builder.GetProcessInstanceAsync(setStateParams.ProcessId).ConfigureAwait(false);
            var activityToSet = processInstance.ProcessScheme.FindSetStateActivity(setStateParams.StateName);

            await SetActivityWithExecutionAsync(null, null, new Dictionary<string, object>(), activityToSet, processInstance, false, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Sets the parameters (all temporary), moves the process to the activity, executes its
        /// implementation and then the automatic transitions from it, and settles the process as
        /// Idled or Finalized. The process is locked with the Running status first, unless
        /// doNotSetRunningStatus is true because the caller holds the lock already. The system and
        /// persisted parameters are loaded from persistence after the lock is taken.
        /// </summary>
        public Task SetActivityWithExecutionAsync(string identityId, string impersonatedIdentityId, Dictionary<string, object> parameters,
            ActivityDefinition activityToSet, ProcessInstance processInstance, bool doNotSetRunningStatus = false, CancellationToken token = default)
        {
            if (activityToSet == null)
                throw new ArgumentNullException(nameof(activityToSet));
            if (processInstance == null)
                throw new ArgumentNullException(nameof(processInstance));

            return ProcessExecutor.SetActivityWithExecutionAsync(identityId, impersonatedIdentityId, parameters, activityToSet, processInstance,
                doNotSetRunningStatus, token, null, null, false);
        }

        /// <summary>
        /// Moves the process to the activity without executing anything: the state, the current
        /// and previous activity and the history are written as for a transition from the current
        /// activity, the timers of the new activity are registered and the process becomes Idled
        /// or Finalized. The process is locked with the Running status first, unless
        /// doNotSetRunningStatus is true; on failure a lock taken here is released as Idled.
        /// </summary>
        public async Task SetActivityWithoutExecutionAsync(ActivityDefinition activityToSet, ProcessInstance processInstance,
            bool doNotSetRunningStatus = false, CancellationToken token = default)
        {
            if (activityToSet == null)
                throw new ArgumentNullException(nameof(activityToSet));
            if (processInstance == null)
                throw new ArgumentNullException(nameof(processInstance));

            if (!doNotSetRunningStatus)
            {
                await SetProcessNewStatusAsync(processInstance, ProcessStatus.Running).ConfigureAwait(false);
            }

            try
            {
                await PersistenceProvider.FillProcessParametersAsync(processInstance).ConfigureAwait(false);

                // Without a known current activity the move is written as if it started in the
                // target itself, so the history still gets a record.
                var from = string.IsNullOrEmpty(processInstance.CurrentActivityName)
                    ? activityToSet
                    : processInstance.ProcessScheme.FindActivity(processInstance.CurrentActivityName);

                if (string.IsNullOrEmpty(processInstance.CurrentCommand))
                {
                    processInstance.CurrentCommand = DefaultDefinitions.CommandSetState.Name;
                }

                processInstance.SetStartTransitionalProcessActivity(from);
                processInstance.StartTransitionTime = RuntimeDateTimeNow;
                processInstance.LastTransitionDate = RuntimeDateTimeNow;

                var transition = TransitionDefinition.Create(from, activityToSet);

                if (!activityToSet.DisablePersistTransitionHistory || !activityToSet.DisablePersistState)
                {
                    await PersistenceProvider.UpdatePersistenceStateAsync(processInstance, transition).ConfigureAwait(false);
                }

                processInstance.AddParameters(GetSystemParametersAfterTransition(transition));

                if (!activityToSet.DisablePersistParameters)
                {
                    await PersistenceProvider.SavePersistenceParametersAsync(processInstance).ConfigureAwait(false);
                }

                if (TimerManager != null)
                {
                    await TimerManager.ClearAndRegisterTimersAsync(processInstance).ConfigureAwait(false);
                }

                await ProcessHandlerManager.InvokeHandlersAsync(this, processInstance, CallSite.BeforeSetIdledOrFinalized, token).ConfigureAwait(false);

                await SetIdledOrFinalizedStatusAsync(processInstance, activityToSet).ConfigureAwait(false);
            }
            catch (Exception)
            {
                if (!doNotSetRunningStatus)
                {
                    await SetProcessNewStatusAsync(processInstance, ProcessStatus.Idled).ConfigureAwait(false);
                }

                throw;
            }

            await InvokeProcessActivityChangedAsync(new ProcessActivityChangedEventArgs(processInstance, true), token).ConfigureAwait(false);
        }

        /// <summary>
        /// Moves the process to the set-state activity of the state and executes it, as
        /// SetActivityWithExecutionAsync does. Throws ActivityNotFoundException when the scheme
        /// has no such activity.
        /// </summary>
        public Task SetStateWithExecutionAsync(string identityId, string impersonatedIdentityId, Dictionary<string, object> parameters,
            string stateToSet, ProcessInstance processInstance, bool doNotSetRunningStatus = false, CancellationToken token = default)
        {
            if (processInstance == null)
                throw new ArgumentNullException(nameof(processInstance));

            return SetActivityWithExecutionAsync(identityId, impersonatedIdentityId, parameters, processInstance.ProcessScheme.FindSetStateActivity(stateToSet),
                processInstance, doNotSetRunningStatus, token);
        }

        /// <summary>
        /// Moves the process to the set-state activity of the state without executing anything, as
        /// SetActivityWithoutExecutionAsync does. Throws ActivityNotFoundException when the scheme
        /// has no such activity.
        /// </summary>
        public Task SetStateWithoutExecutionAsync(string stateToSet, ProcessInstance processInstance, bool doNotSetRunningStatus = false,
            CancellationToken token = default)
        {
            if (processInstance == null)
                throw new ArgumentNullException(nameof(processInstance));

            return SetActivityWithoutExecutionAsync(processInstance.ProcessScheme.FindSetStateActivity(stateToSet), processInstance, doNotSetRunningStatus, token);
        }

        /// <summary>
        /// Runs the automatic transitions from the activity (the current one when activityName is
        /// null) with the process locked as Running; true when a transition was executed.
        /// </summary>
        public async Task<bool> ResumeAsync(Guid processId, string activityName = null, CancellationToken token = default)
        {
            var processInstance = await GetProcessInstanceAndFillProcessParametersAsync(processId).ConfigureAwait(false);
            var activity = activityName == null ? processInstance.CurrentActivity : processInstance.ProcessScheme.FindActivity(activityName);

            await SetProcessNewStatusAsync(processInstance, ProcessStatus.Running).ConfigureAwait(false);
            return await ProcessExecutor.ResumeAsync(processInstance, activity, token).ConfigureAwait(false);
        }

        /// <summary>
        /// The states the process can be set to: those of the set-state activities of its scheme,
        /// each once, named for the culture (null: the current culture).
        /// </summary>
        public async Task<List<WorkflowState>> GetAvailableStatesToSetAsync(Guid processId, CultureInfo culture = null)
        {
            var processInstance = await Builder.GetProcessInstanceAsync(processId).ConfigureAwait(false);
            return GetAvailableStatesToSet(processInstance.ProcessScheme, culture);
        }

        /// <summary>
        /// The states of the set-state activities of the current scheme with the code.
        /// </summary>
        public async Task<List<WorkflowState>> GetAvailableStatesToSetAsync(string schemeCode, CultureInfo culture = null, string tenantId = null)
        {
            var scheme = await Builder.GetProcessSchemeAsync(schemeCode, tenantId).ConfigureAwait(false);
            return GetAvailableStatesToSet(scheme, culture);
        }

        /// <summary>
        /// Name of the state the process stands in.
        /// </summary>
        public async Task<string> GetCurrentStateNameAsync(Guid processId)
        {
            var processInstance = await Builder.GetProcessInstanceAsync(processId).ConfigureAwait(false);
            await PersistenceProvider.FillSystemProcessParametersAsync(processInstance).ConfigureAwait(false);
            return processInstance.CurrentState;
        }

        /// <summary>
        /// The state the process stands in, named for the culture; null when it has none.
        /// </summary>
        public async Task<WorkflowState> GetCurrentStateAsync(Guid processId, CultureInfo culture = null)
        {
            var processInstance = await Builder.GetProcessInstanceAsync(processId).ConfigureAwait(false);
            await PersistenceProvider.FillSystemProcessParametersAsync(processInstance).ConfigureAwait(false);
            return string.IsNullOrEmpty(processInstance.CurrentState) ? null : GetWorkflowState(processInstance.ProcessScheme, processInstance.CurrentState, culture);
        }

        /// <summary>
        /// The state of the initial activity of the current scheme with the code.
        /// </summary>
        public async Task<WorkflowState> GetInitialStateAsync(string schemeCode, CultureInfo culture = null, string tenantId = null)
        {
            var scheme = await Builder.GetProcessSchemeAsync(schemeCode, tenantId).ConfigureAwait(false);
            var initialActivity = scheme.InitialActivity ?? throw new InitialActivityNotFoundException();
            return GetWorkflowState(scheme, initialActivity.State, culture);
        }

        private List<WorkflowState> GetAvailableStatesToSet(ProcessDefinition scheme, CultureInfo culture)
        {
            return scheme.Activities.Where(a => a.IsForSetState && !string.IsNullOrEmpty(a.State)).Select(a => a.State).Distinct()
                .Select(state => GetWorkflowState(scheme, state, culture)).ToList();
        }

        private WorkflowState GetWorkflowState(ProcessDefinition scheme, string state, CultureInfo culture)
        {
            return new WorkflowState { Name = state, VisibleName = GetLocalizer(scheme).GetLocalizedName(state, LocalizeType.State, culture), SchemeCode = scheme.Name };
        }

        /// <summary>
        /// The system parameters of the instance after the transition, as the executor writes them:
        /// the state only for activities that have one, the direct or reverse previous values by
        /// the classifier.
        /// </summary>
        private static List<ParameterDefinitionWithValue> GetSystemParametersAfterTransition(TransitionDefinition transition)
        {
            var result = new List<ParameterDefinitionWithValue>
            {
                ParameterDefinition.Create(DefaultDefinitions.ParameterCurrentActivity, transition.To.Name),
                ParameterDefinition.Create(DefaultDefinitions.ParameterPreviousActivity, transition.From.Name)
            };

            if (!string.IsNullOrEmpty(transition.To.State))
            {
                result.Add(ParameterDefinition.Create(DefaultDefinitions.ParameterCurrentState, transition.To.State));
            }

            if (!string.IsNullOrEmpty(transition.From.State))
            {
                result.Add(ParameterDefinition.Create(DefaultDefinitions.ParameterPreviousState, transition.From.State));
            }

            if (transition.Classifier == TransitionClassifier.Direct)
            {
                result.Add(ParameterDefinition.Create(DefaultDefinitions.ParameterPreviousActivityForDirect, transition.From.Name));
                if (!string.IsNullOrEmpty(transition.From.State))
                    result.Add(ParameterDefinition.Create(DefaultDefinitions.ParameterPreviousStateForDirect, transition.From.State));
            }
            else if (transition.Classifier == TransitionClassifier.Reverse)
            {
                result.Add(ParameterDefinition.Create(DefaultDefinitions.ParameterPreviousActivityForReverse, transition.From.Name));
                if (!string.IsNullOrEmpty(transition.From.State))
                    result.Add(ParameterDefinition.Create(DefaultDefinitions.ParameterPreviousStateForReverse, transition.From.State));
            }

            return result;
        }

        #endregion

        #region Pre-execution

        /// <summary>
        /// Previews the path of the process from the activity: only the pre-execution
        /// implementations run (the approval history of future stages, for example), and the
        /// stored process is not moved. Returns the visited activities in order, the first marked
        /// as current. Unless ignoreCurrentStateCheck is true, nothing beyond the start activity is
        /// previewed when its state differs from the current state of the process.
        /// </summary>
        public async Task<List<ActivityDto>> PreExecuteAsync(Guid processId, string fromActivityName, bool ignoreCurrentStateCheck = false,
            CancellationToken token = default)
        {
            var processInstance = await GetProcessInstanceForPreExecutionAsync(processId).ConfigureAwait(false);
            return await ProcessExecutor.PreExecuteAsync(fromActivityName, ignoreCurrentStateCheck, processInstance, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Previews the path from the current activity of the process.
        /// </summary>
        public async Task<List<ActivityDto>> PreExecuteFromCurrentActivityAsync(Guid processId, bool ignoreCurrentStateCheck = false,
            CancellationToken token = default)
        {
            var processInstance = await GetProcessInstanceForPreExecutionAsync(processId).ConfigureAwait(false);
            return await ProcessExecutor.PreExecuteAsync(processInstance.CurrentActivityName, ignoreCurrentStateCheck, processInstance, token)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Previews the whole path from the initial activity of the scheme, whatever the current
        /// state of the process.
        /// </summary>
        public async Task<List<ActivityDto>> PreExecuteFromInitialActivityAsync(Guid processId, CancellationToken token = default)
        {
            var processInstance = await GetProcessInstanceForPreExecutionAsync(processId).ConfigureAwait(false);
            var initialActivity = processInstance.ProcessScheme.InitialActivity
                                  ?? throw new InitialActivityNotFoundException();
            return await ProcessExecutor.PreExecuteAsync(initialActivity.Name, true, processInstance, token).ConfigureAwait(false);
        }

        /// <summary>
        /// A fresh instance with its system parameters: the preview changes the position of the
        /// instance it walks, so it must not be one that anybody else uses.
        /// </summary>
        private async Task<ProcessInstance> GetProcessInstanceForPreExecutionAsync(Guid processId)
        {
            var processInstance = await Builder.GetProcessInstanceAsync(processId).ConfigureAwait(false);
            await PersistenceProvider.FillSystemProcessParametersAsync(processInstance).ConfigureAwait(false);
            return processInstance;
        }

        #endregion
    }
}
