/*
 * Records approval history and inbox rows for workflow processes, and exposes async actions that
 * copy approval history, inbox or outbox records into a named process parameter. The constructor
 * fills the action, format, description and exclude tables through overridable Initial* hooks.
 * OnPluginAdd keeps the scheme filter and the runtime, and registers OnProcessActivityChangedAsync
 * under a fixed handler name at the BeforeSetIdledOrFinalized call site. That handler drops empty
 * history rows, pre-executes from the current activity and then rebuilds the inbox.
 * FillRecordAsync, the handler and FillInboxAsync read the runtime stored by OnPluginAdd, so the
 * plugin must be added before these paths run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Plugins.ApprovalsPlugin;
using RenvoVio.Workflow.Plugins.CustomWorkflowProviders;

namespace RenvoVio.Workflow.Plugins
{
    /// <summary>
    /// Плагин согласований. Ведёт историю согласований и входящие, а также предоставляет действия для получения
    /// истории согласований, входящих и исходящих.
    /// </summary>
    public class ApprovalPlugin : WorkflowPlugin<ActionsApprovalPlugin, ActionsAsyncApprovalPlugin, ConditionsApprovalPlugin, ConditionsAsyncApprovalPlugin>
    {
        /// <summary>
        /// Turns automatic history on. When it is true and DisableApprovalHistory is false,
        /// OnPluginAdd adds AutoApprovalHistoryBuilderStep. The exclude rule for
        /// FillApprovalHistory reads this field through a lambda, so a change made after
        /// construction is still seen by that rule.
        /// </summary>
        public bool AutoApprovalHistory = true;
        /// <summary>
        /// First choice for turning identities into the AllowedTo names of a pre-execution record.
        /// It receives the distinct identity list, and the list it returns is stored as is.
        /// </summary>
        public Func<List<string>, List<string>> GetUserNamesByIds; // identities to full name
        /// <summary>
        /// Возвращает или устанавливает значение, указывающие, что необходимо использовать локализованные названия состояний и команд в истории переходов (таблица
        /// WorkflowApprovalHistory). По умолчанию включено
        /// </summary>
        public bool UseLocalizedNamesInApprovalHistory { get; set; } = true;

        /// <summary>
        /// When true, FillInboxAsync also writes inbox rows for actors that have no Direct command.
        /// Their AvailableCommands list is empty.
        /// </summary>
        public bool InboxActorsWithOnlyRejectCommands = false;
        /// <summary>
        /// Passed to GetFilteredActorsAsync as its conditions flag when the inbox is rebuilt.
        /// </summary>
        public bool InboxCheckConditions = false;

        public override string Name { get; protected set; } = "ApprovalPlugin";

        /// <summary>
        /// Assigned at the end of OnPluginAdd. The record, handler and inbox code use this field
        /// rather than their runtime argument.
        /// </summary>
        private WorkflowRuntime _runtime;
        /// <summary>
        /// The same fixed name is used to add the handler in OnPluginAdd and to remove it in
        /// OnPluginRemoveAsync, so both must keep the same value.
        /// </summary>
        private const string _systemHandlerName = "99fd0ce8fc84437f91f3b33532fc7347";
        /// <summary>
        /// Scheme codes the handler reacts to. An empty list lets every scheme through, and a null
        /// argument to OnPluginAdd leaves the current list in place.
        /// </summary>
        private List<String> _schemes = new List<string>();
        
        #region Добавление своих действий и условий в плагин
        /// <summary>
        /// Name of the process parameter whose string value becomes the Commentary of a history
        /// record written outside pre-execution.
        /// </summary>
        public string NameParameterForComment = ParametersApprovalPlugin.Comment.Name();

        /// <summary>
        /// Метод для добавления действий (комманд) 
        /// </summary>
        protected virtual void InitialActions()
        {
        }

        /// <summary>
        /// Binds four action keys to their handlers. An override that keeps these actions should
        /// call this base method.
        /// </summary>
        protected virtual void InitialActionsAsync()
        {
            ActionsAsync.Add(ActionsAsyncApprovalPlugin.FillApprovalHistory, ActionFillApprovalHistoryAsync);
            ActionsAsync.Add(ActionsAsyncApprovalPlugin.GetApprovalHistory, ActionGetApprovalHistoryAsync);
            ActionsAsync.Add(ActionsAsyncApprovalPlugin.GetInbox, ActionGetInboxAsync);
            ActionsAsync.Add(ActionsAsyncApprovalPlugin.GetOutbox, ActionGetOutboxAsync);
        }

        /// <summary>
        /// Reads the selector, the target parameter and the paging values, loads history either by
        /// process or by identity, and always stores a list, which is empty when the selector
        /// matches neither case.
        /// </summary>
        public virtual async Task ActionGetApprovalHistoryAsync(ProcessInstance processInstance, WorkflowRuntime runtime,
            Dictionary<string, string> parameters, CancellationToken token)
        {
            string parameterName = GetParameter<ParametersApprovalPlugin>(parameters, ParametersApprovalPlugin.ParameterName);
            // If no purpose is given, the Persistence purpose is used.
            ParameterPurpose parameterPurpose = HelperEnum.GetValue<ParameterPurpose>(GetParameterOrDefault<ParametersApprovalPlugin>(parameters, ParametersApprovalPlugin.ParameterPurpose, ParameterPurpose.Persistence.Name()));
            GetParameterType parameterType = HelperEnum.GetValue<GetParameterType>(GetParameter<ParametersApprovalPlugin>(parameters, ParametersApprovalPlugin.GetParameterType));
            string parameterValue = GetParameter<ParametersApprovalPlugin>(parameters, ParametersApprovalPlugin.GetParameterValue);
            // If no page index is found, "-1" is used. int.Parse throws on a value that is not a
            // number.
            int pageIndex = int.Parse(GetParameterOrFromSettingsOrDefault<ParametersApprovalPlugin>(parameters, ParametersApprovalPlugin.PageIndex, (-1).ToString()));
            int pageSize = int.Parse(GetParameterOrFromSettingsOrDefault<ParametersApprovalPlugin>(parameters, ParametersApprovalPlugin.PageSize, (-1).ToString()));
            // Paging needs both values above zero. For example, index 2 and size 10 give
            // Paging.Create(2, 10), while index 0 or size -1 gives null.
            Paging paging = pageIndex > 0 && pageSize > 0 ? Paging.Create(pageIndex, pageSize) : null;
            List<ApprovalHistoryItem> approvalHistory = new List<ApprovalHistoryItem>();

            // Any other selector value, such as NotCorrect, falls through and stores an empty
            // list.
            switch (parameterType)
            {
                case GetParameterType.ProcessId:
                    // new Guid throws FormatException when the value is not a GUID string.
                    var processId = new Guid(parameterValue);
                    approvalHistory.AddRange(await runtime.PersistenceProvider.GetApprovalHistoryByProcessIdAsync(processId, paging).ConfigureAwait(false));
                    break;

                case GetParameterType.IdentityId:
                    // Lookup by identity is only on IApprovalProvider. A provider that does not
                    // implement it makes this cast throw InvalidCastException.
                    approvalHistory.AddRange(await ((IApprovalProvider) runtime.PersistenceProvider).GetApprovalHistoryByIdentityIdAsync(parameterValue, paging).ConfigureAwait(false));
                    break;
            }

            // The result is handed over with the requested purpose, so the caller chooses whether
            // it is persisted.
            await processInstance.SetParameterAsync(parameterName, approvalHistory, parameterPurpose).ConfigureAwait(false);
        }

        /// <summary>
        /// Same flow as ActionGetApprovalHistoryAsync, but it reads inbox rows.
        /// </summary>
        public virtual async Task ActionGetInboxAsync(ProcessInstance processInstance, WorkflowRuntime runtime,
            Dictionary<string, string> parameters, CancellationToken token)
        {
            string parameterName = GetParameter<ParametersApprovalPlugin>(parameters, ParametersApprovalPlugin.ParameterName);
            ParameterPurpose parameterPurpose = HelperEnum.GetValue<ParameterPurpose>(GetParameterOrDefault<ParametersApprovalPlugin>(parameters, ParametersApprovalPlugin.ParameterPurpose, ParameterPurpose.Persistence.Name()));
            GetParameterType parameterType = HelperEnum.GetValue<GetParameterType>(GetParameter<ParametersApprovalPlugin>(parameters, ParametersApprovalPlugin.GetParameterType));
            string parameterValue = GetParameter<ParametersApprovalPlugin>(parameters, ParametersApprovalPlugin.GetParameterValue);
            int pageIndex = int.Parse(GetParameterOrFromSettingsOrDefault<ParametersApprovalPlugin>(parameters, ParametersApprovalPlugin.PageIndex, (-1).ToString()));
            int pageSize = int.Parse(GetParameterOrFromSettingsOrDefault<ParametersApprovalPlugin>(parameters, ParametersApprovalPlugin.PageSize, (-1).ToString()));
            // Same paging rule: any value of one or less for either setting leaves paging off.
            Paging paging = pageIndex > 0 && pageSize > 0 ? Paging.Create(pageIndex, pageSize) : null;
            List<InboxItem> inbox = new List<InboxItem>();

            switch (parameterType)
            {
                case GetParameterType.ProcessId:
                    var processId = new Guid(parameterValue);
                    inbox.AddRange(await runtime.PersistenceProvider.GetInboxByProcessIdAsync(processId, paging).ConfigureAwait(false));
                    break;

                case GetParameterType.IdentityId:
                    // Same cast as in the history lookup, so the provider has to implement
                    // IApprovalProvider.
                    inbox.AddRange(await ((IApprovalProvider) runtime.PersistenceProvider).GetInboxByIdentityIdAsync(parameterValue, paging).ConfigureAwait(false));
                    break;
            }

            await processInstance.SetParameterAsync(parameterName, inbox, parameterPurpose).ConfigureAwait(false);
        }

        /// <summary>
        /// Outbox lookup is by identity only, so there is no selector. The target parameter name
        /// defaults to an empty string instead of being required.
        /// </summary>
        public virtual async Task ActionGetOutboxAsync(ProcessInstance processInstance, WorkflowRuntime runtime,
            Dictionary<string, string> parameters, CancellationToken token)
        {
            var parameterName = GetParameterOrDefault<ParametersApprovalPlugin>(parameters, ParametersApprovalPlugin.ParameterName, string.Empty);
            ParameterPurpose parameterPurpose = HelperEnum.GetValue<ParameterPurpose>(GetParameterOrDefault<ParametersApprovalPlugin>(parameters, ParametersApprovalPlugin.ParameterPurpose, ParameterPurpose.Persistence.Name()));
            string parameterIdentityId = GetParameter<ParametersApprovalPlugin>(parameters, ParametersApprovalPlugin.IdentityId);
            int pageIndex = int.Parse(GetParameterOrFromSettingsOrDefault<ParametersApprovalPlugin>(parameters, ParametersApprovalPlugin.PageIndex, (-1).ToString()));
            int pageSize = int.Parse(GetParameterOrFromSettingsOrDefault<ParametersApprovalPlugin>(parameters, ParametersApprovalPlugin.PageSize, (-1).ToString()));
            Paging paging = pageIndex > 0 && pageSize > 0 ? Paging.Create(pageIndex, pageSize) : null;
            List<OutboxItem> outbox = new List<OutboxItem>();
            // This lookup is on PersistenceProvider itself, so unlike the other two actions it
            // needs no cast.
            outbox.AddRange(await runtime.PersistenceProvider.GetOutboxByIdentityIdAsync(parameterIdentityId, paging).ConfigureAwait(false));

            await processInstance.SetParameterAsync(parameterName, outbox, parameterPurpose).ConfigureAwait(false);
        }

        /// <summary>
        /// Gatekeeper for the FillApprovalHistory action. It decides whether this run deserves a
        /// history record and then delegates to FillRecordAsync.
        /// </summary>
        public virtual async Task ActionFillApprovalHistoryAsync(ProcessInstance processInstance, WorkflowRuntime runtime,
            Dictionary<string, string> parameters, CancellationToken token)
        {
            // A pre-execution record lists the allowed actors, so it is skipped when IdentityIds
            // is null.
            if (processInstance.IsPreExecution)
            {
                if (processInstance.IdentityIds == null)
                {
                    return;
                }
            }
            else
            {
                // A real transition is recorded only when a command or a timer caused it. Other
                // executions write nothing.
                bool isRegularCommand = !string.IsNullOrEmpty(processInstance.CurrentCommand);
                bool isTimer = !string.IsNullOrEmpty(processInstance.ExecutedTimer);

                if (!isRegularCommand && !isTimer)
                    return;
                // Activities marked Hidden in the designer leave no record. A missing activity or
                // missing settings counts as not hidden.
                if (processInstance.CurrentActivity?.DesignerSettings?.Hidden ?? false)
                    return;
            }

            await FillRecordAsync(processInstance, runtime, parameters, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds a single ApprovalHistoryItem and saves it. A pre-execution record has an empty
        /// comment, an empty IdentityId, a null TransitionTime and the names of the allowed actors.
        /// A record of a real transition has the comment parameter, the acting identity, the
        /// runtime's current time and an empty AllowedTo list.
        /// </summary>
        private async Task FillRecordAsync(ProcessInstance processInstance, WorkflowRuntime runtime,
                    Dictionary<string, string> parameters, CancellationToken token)
        {
            bool    isPreExecution      = processInstance.IsPreExecution,
                    isRegularCommand    = !string.IsNullOrEmpty(processInstance.CurrentCommand),
                    isTimer             = !string.IsNullOrEmpty(processInstance.ExecutedTimer);

            // The initial state comes from the current state, and the destination comes from the
            // state of the executed activity. Each falls back to its activity name, and then to
            // "Unknown".
            string currentState = await GetApprovalHistoryStateNameAsync(runtime, processInstance.ProcessId, processInstance.CurrentState, processInstance.CurrentActivityName).ConfigureAwait(false);
            string nextState = await GetApprovalHistoryStateNameAsync(runtime, processInstance.ProcessId, processInstance.ExecutedActivityState, processInstance.ExecutedActivity?.Name).ConfigureAwait(false);

            // Each call consumes one order value, because the counter parameter is bumped even if
            // saving the record fails later.
            long order = await GetNextOrderForApprovalHistoryAsync(processInstance, runtime).ConfigureAwait(false);

            // A timer in a real run is labelled "Timer: " plus the timer name. Every other case,
            // including timers during pre-execution, goes through command-name lookup and its
            // "Unknown" fallback.
            string triggerName = isTimer && !isPreExecution
                ? "Timer: " + processInstance.ExecutedTimer
                : await GetApprovalHistoryCommandNameAsync(runtime, processInstance.ProcessId, processInstance.CurrentCommand).ConfigureAwait(false);

            var comment = isPreExecution ? string.Empty : await processInstance.GetParameterAsync<string>(NameParameterForComment).ConfigureAwait(false);

            var allowedToEmployeeNames = new List<string>();

            // Names are resolved in this order: the GetUserNamesByIds delegate, then the runtime's
            // per-identity lookup, then the raw identities. For example, IdentityIds [a, b, a] are
            // reduced to [a, b] first.
            if (isPreExecution)
            {
                if (GetUserNamesByIds != null)
                {
                    allowedToEmployeeNames =
                        GetUserNamesByIds(processInstance.IdentityIds.Distinct().ToList());
                }
                else if (runtime.GetUserByIdentityAsync != null)
                {
                    foreach (var identity in processInstance.IdentityIds.Distinct())
                    {
                        // One awaited lookup per distinct identity, run in sequence, so the names
                        // keep the order of the distinct identities.
                        allowedToEmployeeNames.Add(await runtime.GetUserByIdentityAsync(identity).ConfigureAwait(false));
                    }
                }
                else
                {
                    allowedToEmployeeNames = processInstance.IdentityIds.Distinct().ToList();
                }
            }

            string identityId = isPreExecution ? string.Empty : processInstance.IdentityId;
            // Only evaluated outside pre-execution, so a pre-execution record has no time.
            DateTime? time = isPreExecution ? null : (DateTime?) _runtime.RuntimeDateTimeNow;

            var item = new ApprovalHistoryItem
                       {
                           Id = Guid.NewGuid(),
                           InitialState = currentState,
                           DestinationState = nextState,
                           Commentary = comment,
                           AllowedTo = allowedToEmployeeNames,
                           Sort = order,
                           ProcessId = processInstance.ProcessId,
                           TenantId = processInstance.TenantId, 
                           TransitionTime = time,
                           IdentityId = identityId,
                           TriggerName = triggerName
                       };

            // The provider receives the finished item, and this method returns nothing about it.
            await runtime.PersistenceProvider.FillApprovalHistoryAsync(item).ConfigureAwait(false);
        }

        /// <summary>
        /// With localization on, the result is the localized name, else the activity name, else
        /// "Unknown". The raw state name is not a fallback in that branch. For example, if no
        /// localized name is found and the activity is "Draft", the result is "Draft". With
        /// localization off, the state name comes first.
        /// </summary>
        private async Task<string> GetApprovalHistoryStateNameAsync(
            WorkflowRuntime runtime,
            Guid processId,
            string stateName,
            string activityName)
        {
            if (UseLocalizedNamesInApprovalHistory)
            {
                var localizedName = await runtime.GetLocalizedStateNameAsync(processId, stateName).ConfigureAwait(false);
                return localizedName ?? activityName ?? "Unknown";
            }
            else
            {
                return stateName ?? activityName ?? "Unknown";
            }
        }

        /// <summary>
        /// Falls back from the localized name to the raw command name, and then to "Unknown" when
        /// the command is null.
        /// </summary>
        private async Task<string> GetApprovalHistoryCommandNameAsync(
            WorkflowRuntime runtime,
            Guid processId,
            string commandName)
        {
            if (UseLocalizedNamesInApprovalHistory)
            {
                var localizedName = await runtime.GetLocalizedCommandNameAsync(processId, commandName).ConfigureAwait(false);
                return localizedName ?? commandName ?? "Unknown";
            }
            else
            {
                return commandName ?? "Unknown";
            }
        }

        /// <summary>
        /// Passed to GetFilteredActorsAsync when the inbox is rebuilt. It stays null unless it is
        /// set.
        /// </summary>
        public Func<string, bool> AllowedActorsFilter { get; set; }

        /// <summary>
        /// Отключение записи истории поворотов
        /// </summary>
        public bool DisableApprovalHistory { get; set; }

        /// <summary>
        /// Отключение записи входящих поворотов
        /// </summary>
        public bool DisableInbox { get; set; }

        /// <summary>
        /// Метод для которого прописывается вызов действий 
        /// </summary>
        public ApprovalPlugin()
        {
            // These virtual calls reach overrides in derived classes before the derived
            // constructor body runs, so an override must not depend on state that the body sets.
            // Actions come first, then conditions, formats and descriptions, and the exclude rules
            // come last.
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
        }

        /// <summary>
        /// The rule keeps a lambda over this instance, so AutoApprovalHistory is read each time the
        /// rule is checked, not once here.
        /// </summary>
        protected virtual void InitialExclude()
        {
            ActionsAsyncExcludeRule[ActionsAsyncApprovalPlugin.FillApprovalHistory] =
                new ExcludeRule(() => AutoApprovalHistory);
        }

        /// <summary>
        /// Метод регистрации плагина в системе
        /// </summary>
        /// <param name="runtime"></param>
        public override void OnPluginAdd(WorkflowRuntime runtime, List<String> schemes = null)
        {
            // A null schemes argument keeps the previous filter, and a non-null list replaces it.
            if (schemes != null)
            {
                _schemes = schemes;
            }

            // Registers the activity-change handler under the fixed name so that
            // OnPluginRemoveAsync can find it again.
            runtime.ProcessHandlerManager.AddAsyncHandler(OnProcessActivityChangedAsync,
                CallSite.BeforeSetIdledOrFinalized, _systemHandlerName);

            if (AutoApprovalHistory && !DisableApprovalHistory)
            {
                // The build step receives the schemes argument as it was passed to this method.
                runtime.Builder.AddSystemBuildStepAtTheEnd(new AutoApprovalHistoryBuilderStep(schemes), 100, 200);
            }
            // Set after the handler is registered. Code that uses this field expects OnPluginAdd
            // to have completed.
            _runtime = runtime;
        }

        /// <summary>
        /// Метод удаления обработчиков 
        /// </summary>
        /// <param name="runtime"></param>
        public async Task OnPluginRemoveAsync(WorkflowRuntime runtime)
        {
            // Removes only the handler registered under the fixed name. The rest of the plugin's
            // registrations are left as they are.
            runtime.ProcessHandlerManager.RemoveHandler(_systemHandlerName);
        }

        /// <summary>
        /// Runs before a process is set idled or finalized. It applies the checks below in order
        /// and then refreshes history and the inbox for the process.
        /// </summary>
        protected virtual async Task OnProcessActivityChangedAsync(WorkflowRuntime runtime, ProcessInstance processInstance, CancellationToken token)
        {
            // When both features are disabled there is nothing to do.
            if (DisableInbox && DisableApprovalHistory) return;

            // Subprocesses get no history or inbox entries of their own from this handler.
            if (processInstance.IsSubprocess) return;

            if (string.IsNullOrEmpty(processInstance.SchemeCode)) return;
            // For example, with a filter of ["A"], a process of scheme "B" returns here, while an
            // empty filter lets every scheme code through.
            if (_schemes.Any() && !_schemes.Contains(processInstance.SchemeCode)) return;

            if (!DisableApprovalHistory)
            {
                // The drop runs before pre-execution from the current activity, so the
                // pre-execution pass writes against history that has just been cleared of empty
                // rows.
                await _runtime.PersistenceProvider.DropEmptyApprovalHistoryAsync(processInstance.ProcessId).ConfigureAwait(false);

				await _runtime.PreExecuteFromCurrentActivityAsync(processInstance.ProcessId, false, token).ConfigureAwait(false);
            }

            if (!DisableInbox)
            {
                // The inbox is rebuilt after the history step, and only when the inbox is enabled.
                await FillInboxAsync(processInstance, token).ConfigureAwait(false);;
            }
        }

        /// <summary>
        /// Rebuilds the inbox from scratch: it deletes every inbox row of the process, works out
        /// the actors and their commands, and inserts the new rows in one call. Only the delete is
        /// wrapped in the retry, which uses the runtime's retry count and delay settings.
        /// </summary>
        private async Task FillInboxAsync(ProcessInstance processInstance, CancellationToken token)
        {
            //Обернули в ретрай на случай параллельного переворота, когда может залочиться таблица WorkflowInbox
            await RetryExtensions.RetryWithDefaultRetryAllowedChecker(async () =>
            {
                await _runtime.PersistenceProvider.DropWorkflowInboxAsync(processInstance.ProcessId).ConfigureAwait(false);
            }, _runtime.Settings.PersistenceProviderQueryRetries, _runtime.Settings.PersistenceProviderQueryRetryDelay, token).ConfigureAwait(false);

            // Maps each actor to the commands that actor can run, after AllowedActorsFilter and,
            // if InboxCheckConditions is set, condition checks.
            var actorsWithCommands = await _runtime.GetFilteredActorsAsync(processInstance.ProcessId, AllowedActorsFilter, InboxCheckConditions, token).ConfigureAwait(false);
            
            var items = new List<InboxItem>();

            foreach (var actor in actorsWithCommands.Keys)
            {
                var commands = new List<CommandName>();
                // Commands are listed only when the actor has at least one Direct command, and
                // then all of that actor's command names are included, deduplicated and sorted
                // with the default string order. For example, Approve (Direct), a non-Direct
                // Reject and Approve again give [Approve, Reject]. An actor with only the
                // non-Direct Reject gets an empty list.
                if (actorsWithCommands[actor].Any(x => x.Classifier == TransitionClassifier.Direct))
                    commands.AddRange(actorsWithCommands[actor].Select(x => x.Name).Distinct().OrderBy(x => x).Select(x => new CommandName() { Name = x }));
                
                // Actors with an empty command list are dropped unless
                // InboxActorsWithOnlyRejectCommands is set.
                if(commands.Count > 0 || InboxActorsWithOnlyRejectCommands)
                    items.Add(new InboxItem()
                    {
                        Id = Guid.NewGuid(),
                        TenantId = processInstance.TenantId, 
                        IdentityId = actor,
                        AddingDate = _runtime.RuntimeDateTimeNow,
                        AvailableCommands = commands,
                        ProcessId = processInstance.ProcessId
                    });						
            }

            // Called even when there are no items, in which case an empty list is inserted.
            await _runtime.PersistenceProvider.InsertInboxAsync(items).ConfigureAwait(false);
        }

        /// <summary>
        /// Hands out sequence numbers for history records from a persisted process parameter. The
        /// first call returns 1 and stores 2, and the next call returns 2 and stores 3. The value
        /// is written back before it is returned.
        /// </summary>
        protected virtual async Task<long> GetNextOrderForApprovalHistoryAsync(ProcessInstance processInstance, WorkflowRuntime runtime = null)
        {
            string paramName = ParametersApprovalPlugin.WorkflowPluginApprovalHistoryOrder.Name();
            long value = 1;
            if (processInstance.IsParameterExisting(paramName))
            {
                value = processInstance.GetParameter<long>(paramName);
            }
            await processInstance.SetParameterAsync(paramName, value + 1, ParameterPurpose.Persistence).ConfigureAwait(false);

            // During pre-execution the counter is saved at once through the provider. Outside
            // pre-execution it is left to the normal saving of persistence parameters.
            // FillRecordAsync always passes a runtime.
            if (processInstance.IsPreExecution && runtime != null)
            {
                await runtime.PersistenceProvider.SavePersistenceParameterAsync(processInstance, paramName).ConfigureAwait(false);
            }

            return value;
        }

        #endregion

        /// <summary>
        /// Метод для добавления условий 
        /// </summary>
        protected virtual void InitialConditions()
        {
        }

        /// <summary>
        /// Empty hook for derived classes to add async conditions.
        /// </summary>
        protected virtual void InitialConditionsAsync()
        {
        }

        protected virtual void InitialActionsDescriptions()
        {
        }

        /// <summary>
        /// Only FillApprovalHistory gets a description. The other three actions have none.
        /// </summary>
        protected virtual void InitialActionsAsyncDescriptions()
        {
            ActionsAsyncDescriptions[ActionsAsyncApprovalPlugin.FillApprovalHistory] =
                "Writing or Updating future approval stages in the table WorkflowApprovalHistory";
        }

        protected virtual void InitialConditionsDescriptions()
        {
        }

        protected virtual void InitialConditionsAsyncDescriptions()
        {
        }

        #region Форматы условий и действий
        protected virtual void InitialFormatsActions()
        {
        }

        /// <summary>
        /// Links each async action key to the method that lists its designer parameters. The keys
        /// match those registered in InitialActionsAsync.
        /// </summary>
        protected virtual void InitialFormatsActionsAsync()
        {
            ActionsAsyncFormats.Add(ActionsAsyncApprovalPlugin.FillApprovalHistory, FormatFillApprovalHistory);
            ActionsAsyncFormats.Add(ActionsAsyncApprovalPlugin.GetApprovalHistory, FormatGetApprovalHistory);
            ActionsAsyncFormats.Add(ActionsAsyncApprovalPlugin.GetInbox, FormatGetInbox);
            ActionsAsyncFormats.Add(ActionsAsyncApprovalPlugin.GetOutbox, FormatGetOutbox);
        }
        protected virtual void InitialFormatsConditions()
        {

        }

        protected virtual void InitialFormatsConditionsAsync()
        {

        }
        #endregion

        #region Форматы действий и условий

        /// <summary>
        /// FillApprovalHistory takes no designer parameters, because it reads everything from the
        /// process instance.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatFillApprovalHistory()
        {
            return new List<CodeActionParameterDefinition>();
        }
        /// <summary>
        /// Parameter definitions for the GetApprovalHistory action. Their names are the keys that
        /// ActionGetApprovalHistoryAsync reads. The defaults of "-1" for paging fail that action's
        /// check for values above zero, so paging is off by default.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatGetApprovalHistory()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    // NotCorrect is kept out of the selector dropdown, and System is kept out of
                    // the purpose dropdown below.
                    Type = ParameterType.Dropdown,
                    DropdownValues = HelperEnum.ToDropdownList<GetParameterType>(true, GetParameterType.NotCorrect),
                    Name = ParametersApprovalPlugin.GetParameterType.Name(),
                    Title = HelperParser.CamelCasingToPhrase(ParametersApprovalPlugin.GetParameterType.Name(), true),
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = ParametersApprovalPlugin.GetParameterValue.GetName<ParametersApprovalPlugin>(),
                    Title = HelperParser.CamelCasingToPhrase(
                        ParametersApprovalPlugin.GetParameterValue.GetName<ParametersApprovalPlugin>(), true),
                    Comment = "ProcessId  or IdentityId for selecting records",
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Dropdown,
                    DropdownValues = HelperEnum.ToDropdownList<ParameterPurpose>(true, ParameterPurpose.System),
					DefaultValue = ParameterPurpose.Persistence.GetName<ParameterPurpose>(),
					Name = ParametersApprovalPlugin.ParameterPurpose.Name(),
                    Title = HelperParser.CamelCasingToPhrase(ParametersApprovalPlugin.ParameterPurpose.Name(), true),
                    Comment = "ParameterPurpose for store",
                    IsRequired = true
                },

                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = ParametersApprovalPlugin.ParameterName.GetName<ParametersApprovalPlugin>(),
                    Title = HelperParser.CamelCasingToPhrase(ParametersApprovalPlugin.ParameterName.GetName<ParametersApprovalPlugin>(), true),
                    IsRequired = true
                },

                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Number,
                    Name = ParametersApprovalPlugin.PageIndex.GetName<ParametersApprovalPlugin>(),
                    Title = HelperParser.CamelCasingToPhrase(ParametersApprovalPlugin.PageIndex.GetName<ParametersApprovalPlugin>(), true),
                    IsRequired = false,
                    Comment = "Use for paging. Index of fist page = 1. If value < 1 paging will be off",
                    DefaultValue = (-1).ToString()
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Number,
                    Name = ParametersApprovalPlugin.PageSize.GetName<ParametersApprovalPlugin>(),
                    Title = HelperParser.CamelCasingToPhrase(ParametersApprovalPlugin.PageSize.GetName<ParametersApprovalPlugin>(), true),
                    IsRequired = false,
                    Comment = "Use for paging. If value < 1 paging will be off",
                    DefaultValue = (-1).ToString()
                }
            };
        }
        /// <summary>
        /// Same definitions as FormatGetApprovalHistory, because ActionGetInboxAsync reads the same
        /// keys.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatGetInbox()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    // The selector chooses between lookup by process and lookup by identity. Any
                    // other value makes the action store an empty list.
                    Type = ParameterType.Dropdown,
                    DropdownValues = HelperEnum.ToDropdownList<GetParameterType>(true, GetParameterType.NotCorrect),
                    Name = ParametersApprovalPlugin.GetParameterType.Name(),
                    Title = HelperParser.CamelCasingToPhrase(ParametersApprovalPlugin.GetParameterType.Name(), true),
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = ParametersApprovalPlugin.GetParameterValue.GetName<ParametersApprovalPlugin>(),
                    Title = HelperParser.CamelCasingToPhrase(
                        ParametersApprovalPlugin.GetParameterValue.GetName<ParametersApprovalPlugin>(), true),
                    Comment = "ProcessId  or IdentityId for selecting records",
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Dropdown,
                    DropdownValues = HelperEnum.ToDropdownList<ParameterPurpose>(true, ParameterPurpose.System),
	                DefaultValue = ParameterPurpose.Persistence.GetName<ParameterPurpose>(),
					Name = ParametersApprovalPlugin.ParameterPurpose.Name(),
                    Title = HelperParser.CamelCasingToPhrase(ParametersApprovalPlugin.ParameterPurpose.Name(), true),
                    Comment = "ParameterPurpose for store",
                    IsRequired = true
                },

                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = ParametersApprovalPlugin.ParameterName.GetName<ParametersApprovalPlugin>(),
                    Title = HelperParser.CamelCasingToPhrase(ParametersApprovalPlugin.ParameterName.GetName<ParametersApprovalPlugin>(), true),
                    IsRequired = true
                },

                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Number,
                    Name = ParametersApprovalPlugin.PageIndex.GetName<ParametersApprovalPlugin>(),
                    Title = HelperParser.CamelCasingToPhrase(ParametersApprovalPlugin.PageIndex.GetName<ParametersApprovalPlugin>(), true),
                    IsRequired = false,
                    Comment = "Use for paging. Index of fist page = 1. If value < 1 paging will be off",
                    DefaultValue = (-1).ToString()
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Number,
                    Name = ParametersApprovalPlugin.PageSize.GetName<ParametersApprovalPlugin>(),
                    Title = HelperParser.CamelCasingToPhrase(ParametersApprovalPlugin.PageSize.GetName<ParametersApprovalPlugin>(), true),
                    IsRequired = false,
                    Comment = "Use for paging. If value < 1 paging will be off",
                    DefaultValue = (-1).ToString()
                }
            };
        }

        /// <summary>
        /// Outbox definitions replace the selector pair with a single IdentityId field, to match
        /// ActionGetOutboxAsync. ParameterName is marked required here even though the action
        /// itself falls back to an empty name.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatGetOutbox()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    // The value is passed unchanged to GetOutboxByIdentityIdAsync.
                    Type = ParameterType.Text,
                    Name = ParametersApprovalPlugin.IdentityId.GetName<ParametersApprovalPlugin>(),
                    Title = HelperParser.CamelCasingToPhrase(ParametersApprovalPlugin.IdentityId.GetName<ParametersApprovalPlugin>(), true),
                    Comment = "IdentityId",
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Dropdown,
                    DropdownValues = HelperEnum.ToDropdownList<ParameterPurpose>(true, ParameterPurpose.System),
	                DefaultValue = ParameterPurpose.Persistence.GetName<ParameterPurpose>(),
					Name = ParametersApprovalPlugin.ParameterPurpose.Name(),
                    Title = HelperParser.CamelCasingToPhrase(ParametersApprovalPlugin.ParameterPurpose.Name(), true),
                    Comment = "ParameterPurpose for store",
                    IsRequired = true
                },

                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = ParametersApprovalPlugin.ParameterName.GetName<ParametersApprovalPlugin>(),
                    Title = HelperParser.CamelCasingToPhrase(ParametersApprovalPlugin.ParameterName.GetName<ParametersApprovalPlugin>(), true),
                    IsRequired = true
                },

                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Number,
                    Name = ParametersApprovalPlugin.PageIndex.GetName<ParametersApprovalPlugin>(),
                    Title = HelperParser.CamelCasingToPhrase(ParametersApprovalPlugin.PageIndex.GetName<ParametersApprovalPlugin>(), true),
                    IsRequired = false,
                    Comment = "Use for paging. Index of fist page = 1. If value < 1 paging will be off",
                    DefaultValue = (-1).ToString()
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Number,
                    Name = ParametersApprovalPlugin.PageSize.GetName<ParametersApprovalPlugin>(),
                    Title = HelperParser.CamelCasingToPhrase(ParametersApprovalPlugin.PageSize.GetName<ParametersApprovalPlugin>(), true),
                    IsRequired = false,
                    Comment = "Use for paging. If value < 1 paging will be off",
                    DefaultValue = (-1).ToString()
                }

            };
        }

        #endregion
    }
}
