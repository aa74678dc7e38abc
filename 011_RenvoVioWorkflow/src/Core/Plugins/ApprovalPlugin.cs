using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Plugins.ApprovalsPlugin;
using RenvoVio.Workflow.Core.Plugins.CustomWorkflowProviders;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Plugins
{
    /// <summary>
    /// This plugin is used for assistance with the approval process.
    /// </summary>
    public class ApprovalPlugin: WorkflowPlugin<
        ActionsApprovalPlugin, 
        ActionsAsyncApprovalPlugin, 
        ConditionsApprovalPlugin, 
        ConditionsAsyncApprovalPlugin>
    {
        /// <summary>
        /// Optional mapping from identity ids to display names; when null the raw ids are joined
        /// into the history row instead.
        /// </summary>
        public Func<List<string>, List<string>> GetUserNamesByIds;
        
        public override string Name { get; protected set; } = "ApprovalPlugin";

        /// <summary>
        /// Loads and registers custom activity code for Sync execution
        /// Can be overridden
        /// </summary>
        protected virtual void InitialActions()
        {
        }

        /// <summary>
        /// Loads and registers custom activity code for Async execution
        /// Can be overridden
        /// </summary>
        protected virtual void InitialActionsAsync()
        {
            ActionsAsync.Add(ActionsAsyncApprovalPlugin.WriteApprovalHistory, ActionWriteApprovalHistoryAsync);
            ActionsAsync.Add(ActionsAsyncApprovalPlugin.UpdateApprovalHistory, ActionUpdateApprovalHistoryAsync);
        }

        /// <summary>
        /// Static, so it holds the runtime from the last OnPluginAdd call; it is used only when
        /// the event sender is not a runtime.
        /// </summary>
        private static volatile WorkflowRuntime _runtime;

        public virtual async Task ActionWriteApprovalHistoryAsync(ProcessInstance processInstance,
            WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            // Without identities there are no approvers to record, so no history row is written
            // and the order counter is not advanced.
            if (processInstance.IdentityIds == null)
                return;

            // Falls back to the activity name and then to "Unknown" when the state has no
            // localized name, so the row always has a state text.
            var currentstate = await runtime.GetLocalizedStateNameAsync(processInstance.ProcessId, processInstance.CurrentState).ConfigureAwait(false) ?? processInstance.CurrentActivityName ?? "Unknown";
            var nextState = await runtime.GetLocalizedStateNameAsync(processInstance.ProcessId, processInstance.ExecutedActivityState).ConfigureAwait(false)  ?? processInstance.ExecutedActivity?.Name ?? "Unknown";
            var command = await runtime.GetLocalizedCommandNameAsync(processInstance.ProcessId, processInstance.CurrentCommand).ConfigureAwait(false);

            // Passing true persists the incremented counter at once, so the next write reads a
            // higher order even if the process is not saved in between.
            long order = await GetNextOrderForApprovalHistoryAsync(processInstance, runtime, true).ConfigureAwait(false);

            var provider = runtime.PersistenceProvider.GetIApprovalProvider();
            // Example: ids ["a","b"] with no name mapping give "a,b".
            var identityNames = string.Join(",", GetUserNamesByIds != null ? GetUserNamesByIds(processInstance.IdentityIds) : processInstance.IdentityIds);
            await provider.WriteApprovalHistoryAsync(processInstance.ProcessId, currentstate, nextState, command, identityNames, order).ConfigureAwait(false);
        }

        public bool AutoApprovalHistory = true;
        public string NameParameterForComment = HelperEnum.Name(ParametersForApprovalPlugin.Comment);

        public virtual async Task ActionUpdateApprovalHistoryAsync(ProcessInstance processInstance,
            WorkflowRuntime runtime, Dictionary<string, string> parameters,
            CancellationToken token)
        {
            var hasCommand = !string.IsNullOrEmpty(processInstance.CurrentCommand);
            var hasTimer = !string.IsNullOrEmpty(processInstance.ExecutedTimer);
            // Rows are updated only for transitions made by a command or a timer and only when the
            // current activity is not marked hidden in the designer.
            if ((hasCommand || hasTimer) &&
                processInstance.CurrentActivity?.DesignerSettings?.Hidden != true)
            {
                var currentState = await runtime.GetLocalizedStateNameAsync(processInstance.ProcessId, processInstance.CurrentState).ConfigureAwait(false) ?? processInstance.CurrentActivityName ?? "Unknown";
                var nextState = await runtime.GetLocalizedStateNameAsync(processInstance.ProcessId, processInstance.ExecutedActivityState).ConfigureAwait(false) ?? processInstance.ExecutedActivity?.Name ?? "Unknown";
                // A timer takes precedence over a command when both are set.
                var command = hasTimer
                    ? "Timer: " + processInstance.ExecutedTimer
                    : (await runtime.GetLocalizedCommandNameAsync(processInstance.ProcessId, processInstance.CurrentCommand).ConfigureAwait(false));

                // Unlike the write action, the new counter value is set on the instance but not
                // saved here, so it persists only when the process parameters are saved later.
                long order = await GetNextOrderForApprovalHistoryAsync(processInstance, runtime).ConfigureAwait(false);

                var commandComment = await processInstance.GetParameterAsync<string>(NameParameterForComment).ConfigureAwait(false);
                var provider = runtime.PersistenceProvider.GetIApprovalProvider();
                var identityId = processInstance.IdentityId;
                await provider.UpdateApprovalHistoryAsync(processInstance.ProcessId, currentState, nextState, command, identityId, order,
                    commandComment).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Registers action parameters formats for Sync execution.
        /// Can be overridden.
        /// </summary>
        protected virtual void InitialFormatsActions()
        {
        }

        /// <summary>
        ///  Registers action parameters formats for Async execution.
        /// Can be overridden.
        /// </summary>
        protected virtual void InitialFormatsActionsAsync()
        {
            ActionsAsyncFormats.Add(ActionsAsyncApprovalPlugin.WriteApprovalHistory, FormatWriteApprovalHistory);
            ActionsAsyncFormats.Add(ActionsAsyncApprovalPlugin.UpdateApprovalHistory, FormatUpdateApprovalHistory);
        }

        /// <summary>
        /// Registers custom rule code for Sync execution.
        /// Can be overridden.
        /// </summary>
        protected virtual void InitialConditions()
        {
        }

        /// <summary>
        /// Registers custom rule code for Async execution.
        /// Can be overridden.
        /// </summary>
        protected virtual void InitialConditionsAsync()
        {
        }

        /// <summary>
        /// Registers custom activity code descriptions for Sync execution.
        /// Can be overridden.
        /// </summary>
        protected virtual void InitialActionsDescriptions()
        {
        }

        /// <summary>
        /// Registers custom activity code descriptions for Async execution.
        /// Can be overridden.
        /// </summary>
        protected virtual void InitialActionsAsyncDescriptions()
        {
            ActionsAsyncDescriptions[ActionsAsyncApprovalPlugin.WriteApprovalHistory] = "Write future approval stages in the table WorkflowApprovalHistory";
            ActionsAsyncDescriptions[ActionsAsyncApprovalPlugin.UpdateApprovalHistory] = "Update an approval stage in the table WorkflowApprovalHistory";
        }

        /// <summary>
        /// Registers custom rule code descriptions for Sync execution.
        /// Can be overridden.
        /// </summary>
        protected virtual void InitialConditionsDescriptions()
        {
        }

        /// <summary>
        /// Registers custom rule code descriptions for Async execution.
        /// Can be overridden.
        /// </summary>
        protected virtual void InitialConditionsAsyncDescriptions()
        {
        }

        /// <summary>
        /// Registers custom rule code parameters formats for Sync execution.
        /// Can be overridden.
        /// </summary>
        protected virtual void InitialFormatsConditions()
        {
        }

        /// <summary>
        /// Registers custom rule code parameters formats for Async execution.
        /// Can be overridden.
        /// </summary>
        protected virtual void InitialFormatsConditionsAsync()
        {
        }

        /// <summary>
        /// Registers ActionWriteApprovalHistoryAsync code parameters formats.
        /// Can be overridden.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatWriteApprovalHistory()
        {
            return new List<CodeActionParameterDefinition>();
        }

        /// <summary>
        /// Registers ActionUpdateApprovalHistoryAsync code parameters formats.
        /// Can be overridden.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatUpdateApprovalHistory()
        {
            return new List<CodeActionParameterDefinition>();
        }

        /// <summary>
        /// The registration steps run in the base constructor order before Validate, so overrides
        /// must not rely on fields set by a derived constructor.
        /// </summary>
        public ApprovalPlugin() : base()
        {
            InitialActions();
            InitialActionsAsync();
            InitialConditions();
            InitialConditionsAsync();
            InitialFormatsActions();
            InitialFormatsActionsAsync();
            InitialFormatsConditions();
            InitialFormatsConditionsAsync();
            InitialActionsDescriptions();
            InitialActionsAsyncDescriptions();
            InitialConditionsDescriptions();
            InitialConditionsAsyncDescriptions();
            InitialExclude();
            this.Validate();
        }

        /// <summary>
        /// <para>Optional activity collection that are not necessary to display in the approval list</para>
        /// <para>For example: system activities</para>
        /// </summary>
        protected virtual void InitialExclude()
        {
        }

        public override void OnPluginAdd(WorkflowRuntime runtime, List<string> schemes = null)
        {
            runtime.OnProcessActivityChangedAsync += OnProcessActivityChangedAsync;
            if (AutoApprovalHistory)
            {
                // The automatic history build step is registered only when AutoApprovalHistory is
                // true at the time the plugin is added; changing it afterwards has no effect.
                runtime.Builder.AddBuildStep(1, BuildStepPosition.AfterSystemSteps, new AutoApprovalHistoryBuilderStep(schemes));
            }
            // Assigned after the handler is attached, so an event raised in between would read the
            // previous runtime.
            _runtime = runtime;
        }

        public override void OnPluginRemove(WorkflowRuntime runtime)
        {
            runtime.OnProcessActivityChangedAsync -= OnProcessActivityChangedAsync;
        }

        protected virtual async Task OnProcessActivityChangedAsync(object sender,
            ProcessActivityChangedEventArgs e, CancellationToken token)
        {
            // Only completed transitions refresh history and inbox, so intermediate activity
            // changes inside one transition are ignored.
            if (!e.TransitionalProcessWasCompleted)
                return;

            // Do not count a workflow inside a subworkflow
            if (e.IsSubprocess)
            {
                return;
            }

            if (string.IsNullOrEmpty(e.SchemeCode))
               return;

            var runtime = sender as WorkflowRuntime ?? _runtime;
            var approvalProvider = runtime.PersistenceProvider.GetIApprovalProvider();
            // Empty history rows are dropped before pre-execution, which then writes the rows for
            // the new current activity.
            await approvalProvider.DropEmptyApprovalHistoryAsync(e.ProcessId).ConfigureAwait(false);

            await runtime.PreExecuteFromCurrentActivityAsync(e.ProcessId).ConfigureAwait(false);

            // The inbox is cleared and rebuilt in full, so actors who can no longer act from the
            // new state lose their entries.
            await approvalProvider.DropWorkflowInboxAsync(e.ProcessId).ConfigureAwait(false);
            var actorIds = (await runtime.GetAllActorsForDirectCommandTransitionsAsync(e.ProcessId, false, token: token).ConfigureAwait(false)).ToList();
            await approvalProvider.InsertInboxAsync(e.ProcessId, actorIds).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the next identifier for the approval history.
        /// Can be overridden.
        /// </summary>
        /// <param name="processInstance">Instance of process</param>
        /// <param name="runtime">WorkflowRuntime</param>
        protected virtual async Task<long> GetNextOrderForApprovalHistoryAsync(ProcessInstance processInstance,
            WorkflowRuntime runtime = null, bool saveParameter = false)
        {
            var parameterName = RenvoVio.Workflow.Core.Helpers.HelperEnum.Name(ParametersForApprovalPlugin.WorkflowPluginApprovalHistoryOrder);
            // Orders start at 1 when the parameter is absent; each call returns the stored value
            // and stores one more.
            long order = 1;

            if(processInstance.IsParameterExisting(parameterName))
            {
                order = processInstance.GetParameter<long>(parameterName);
            }
            
            // Example: stored 3 returns 3 and stores 4, so two calls on the same instance give 3
            // then 4.
            await processInstance.SetParameterAsync(parameterName, order + 1 , ParameterPurpose.Persistence).ConfigureAwait(false);

            // Without a runtime the new value is not saved even when saveParameter is true.
            if (saveParameter && runtime != null)
            {
                await runtime.PersistenceProvider.SavePersistenceParametersAsync(processInstance).ConfigureAwait(false);
            }

            return order;
        }
    }
}
