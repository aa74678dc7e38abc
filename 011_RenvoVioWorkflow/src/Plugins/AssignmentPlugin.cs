/*
 * Manages workflow assignments: it registers async actions that create, change, delete and
 * deadline-check assignments, async conditions that test assignment statuses, and the parameter
 * forms the designer shows for each of them. Actions read string parameters, parse booleans and
 * JSON from them, turn executors into identities (literal identities, or actor definitions
 * evaluated by the runtime's authorization rule executor) and pass the results to the process
 * instance's assignment manager. The status list is static state shared by every plugin instance:
 * WithStatuses can replace it and OnPluginAdd fills a built-in list if none was set, and
 * GetStatuses needs one of them to have run. At runtime start a timer-driven system process is
 * rebuilt from an inline scheme so that deadline checks run periodically when the setting enables
 * it.
 */
using Newtonsoft.Json;
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Plugins.AssignmentsPlugin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Plugins
{
    /// <summary>
    /// Members of ActionsAsyncAssignmentPlugin and ConditionsAsyncAssignmentPlugin serve as the
    /// keys under which the Initial* methods register handlers, forms and templates; all
    /// registration happens in the constructor.
    /// </summary>
    public class AssignmentPlugin : CustomWorkflowProviders.WorkflowPlugin<ActionsAssignmentPlugin, ActionsAsyncAssignmentPlugin, ConditionsAssignmentPlugin, ConditionsAsyncAssignmentPlugin>
    {
        /// <summary>
        /// Stays null until WithStatuses or InitStatuses assigns it; being static, one list is
        /// shared by all plugin instances, and GetStatuses fails while it is still null.
        /// </summary>
        private static List<string> _statuses = null;

        /// <summary>
        /// Initial default status; WithStatuses overwrites it, and InitStatuses puts its current
        /// value first in the built-in list, so a default set before OnPluginAdd appears in that
        /// list.
        /// </summary>
        private static string _defaultDefaultStatus = "Created";

        /// <summary>
        /// This and the two constants below are the remaining entries of the built-in status list
        /// that InitStatuses creates.
        /// </summary>
        public const string DefaultStartStatus = "In Progress";

        public const string DefaultCompletedStatus = "Completed";

        public const string DefaultDeclinedStatus = "Declined";

        /// <summary>
        /// Awaited once for every assignment whose complete deadline matches the check condition;
        /// when null the check still runs and the match is only recorded.
        /// </summary>
        public DeadlineToCompleteDelegate OnDeadlineToCompleteAsync;

        /// <summary>
        /// Awaited once for every assignment whose start deadline matches the check condition; may
        /// be left null.
        /// </summary>
        public DeadlineToStartDelegate OnDeadlineToStartAsync;

        public override string Name { get; protected set; } = "AssignmentPlugin";

        /// <summary>
        /// Empty hook that subclasses may override; it runs from the base constructor like the
        /// other Initial* methods.
        /// </summary>
        protected virtual void InitialActions()
        {    
        }
      
        /// <summary>
        /// Binds each async action key to its handler; FormatsActionsAsync registers the matching
        /// parameter forms under the same keys.
        /// </summary>
        protected virtual void InitialActionsAsync()
        {
            ActionsAsync.Add(ActionsAsyncAssignmentPlugin.AssignmentCreate, ActionAssignmentCreateAsync);
            ActionsAsync.Add(ActionsAsyncAssignmentPlugin.AssignmentDelete, ActionAssignmentDeleteAsync);
            ActionsAsync.Add(ActionsAsyncAssignmentPlugin.AssignmentChange, ActionAssignmentChangeAsync);
            ActionsAsync.Add(ActionsAsyncAssignmentPlugin.AssignmentCheckDeadline, ActionAssignmentCheckDeadlineAsync);
        }

        /// <summary>
        /// Loads non-deleted assignments, compares each selected deadline with the runtime clock to
        /// the minute and awaits the matching handler. With DeadlineType All one assignment is
        /// tested twice, so a single assignment can fire both the start and the complete handler in
        /// one run.
        /// </summary>
        public virtual async Task ActionAssignmentCheckDeadlineAsync(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            // CheckDeadlineCondition and DeadlineType are read with GetParameter, while
            // AssignmentCode below uses GetParameterOrDefault and is treated as absent when null.
            AssignmentCheckDeadlineCondition condition = GetParameter<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.CheckDeadlineCondition).GetValue<AssignmentCheckDeadlineCondition>(true);

            string code = GetParameterOrDefault<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.AssignmentCode);

            AssignmentDeadlineType deadlineType = GetParameter<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.DeadlineType).GetValue<AssignmentDeadlineType>(true);

            AssignmentFilter filter = new AssignmentFilter().IsDeleted(false);

            // Without a code no process filter is added either, so every non-deleted assignment of
            // every process is scanned; the system CheckDeadlines scheme passes no code and so
            // relies on this.
            if (code != null)
            {
                filter.CodeEquals(code, false).ProcessIdEqual(processInstance.ProcessId, false);
            }

            var assignments =  await runtime.PersistenceProvider.GetAssignmentsAsync(filter, null, null).ConfigureAwait(false);

            HashSet<Guid> processes = new HashSet<Guid>();

            foreach (Assignment assignment in assignments)
            {
                int? res;

                if (deadlineType == AssignmentDeadlineType.All || deadlineType == AssignmentDeadlineType.ToStart)
                {
                    // A missing deadline leaves res null and skips the handler; otherwise
                    // IsInvokeHandlerDeadlines reads -1 as expired, 0 as equal and 1 as not
                    // expired.
                    res = assignment.DeadlineToStart?.CompareWithoutSeconds(runtime.RuntimeDateTimeNow);

                    // Handlers are awaited one after another; an exception from a handler ends the
                    // loop and leaves later assignments unchecked in this run.
                    if (res != null && IsInvokeHandlerDeadlines(res.Value, condition))
                    {
                        processes.Add(assignment.ProcessId);
                        if (OnDeadlineToStartAsync != null)
                            await OnDeadlineToStartAsync(assignment, condition).ConfigureAwait(false);
                    }
                }

                if (deadlineType == AssignmentDeadlineType.All || deadlineType == AssignmentDeadlineType.ToComplete)
                {
                    // Same test as above for the complete deadline, reusing res; it is assigned
                    // again before being read, so the start result does not leak into this branch.
                    res = assignment.DeadlineToComplete?.CompareWithoutSeconds(runtime.RuntimeDateTimeNow);

                    if (res != null && IsInvokeHandlerDeadlines(res.Value, condition))
                    {
                        processes.Add(assignment.ProcessId);
                        if (OnDeadlineToCompleteAsync != null)
                            await OnDeadlineToCompleteAsync(assignment, condition).ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// Maps a comparison result onto the requested condition: -1 with Expired, 0 with Equal and
        /// 1 with NotExpired return true. Any other pairing, and any result outside -1..1, returns
        /// false.
        /// </summary>
        private static bool IsInvokeHandlerDeadlines(int res, AssignmentCheckDeadlineCondition condition)
        {
            if (res == 0 && condition == AssignmentCheckDeadlineCondition.Equal)
            {
                return true;
            }

            if (res == -1 && condition == AssignmentCheckDeadlineCondition.Expired)
            {
                return true;
            }

            if (res == 1 && condition == AssignmentCheckDeadlineCondition.NotExpired)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds one assignment per resolved executor identity, all sharing code, name,
        /// description, deadlines, observers and tags. For example, executors naming an actor that
        /// resolves to u1 and u2 plus the user u2 give the set {u1, u2} and so two assignments with
        /// different Ids.
        /// </summary>
        public virtual async Task ActionAssignmentCreateAsync(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            var assignmentCode = GetParameter<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.AssignmentCode);            
            var assignmentName = GetParameter<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.AssignmentName);
            var description = GetParameterOrDefault<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.Description);

            // Executors must be a JSON array of objects with Value, Name and IsActor; Newtonsoft
            // matches property names case-insensitively by default.
            var executors = JsonConvert.DeserializeObject<List<Executor>>(GetParameter<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.Executors));

            // bool.Parse accepts "true" or "false" in any letter case and throws FormatException
            // for anything else, including an empty string.
            var isActive = bool.Parse(GetParameter<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.IsActive));

            // Deadlines are interval strings, not dates; they are turned into absolute times
            // below, and a null value means no deadline.
            var deadlineToStart = GetParameterOrDefault<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.DeadlineToStart);

            var deadlineToComplete = GetParameterOrDefault<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.DeadlineToComplete);

            // Observers here are UserIdentity objects of which only Identity is stored, whereas
            // ActionAssignmentChangeAsync reads the same parameter as a plain string array.
            var observers = JsonConvert.DeserializeObject<List<UserIdentity>>(GetParameter<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.Observers));

            var tags = JsonConvert.DeserializeObject<List<string>>(GetParameter<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.Tags));

            // Rejects a code that is already the name of a process parameter; the check runs
            // before any identity is resolved, so nothing has been created when it throws.
            if (processInstance.IsParameterExisting(assignmentCode))
            {
                throw new Exception();
            }

            var actorDefinitions = processInstance.ProcessScheme.Actors;
            // The resolver returns a HashSet, so an identity reached through several executors
            // still gets only one assignment.
            var identities = await GetExecutorIdentities(runtime, processInstance, executors, actorDefinitions, token).ConfigureAwait(false);

            foreach (var identity in identities)
            {
                //save assignment
                Guid assignmentGuid = Guid.NewGuid();                
                // RuntimeDateTimeNow is read again for every identity; if it is 10:00 and
                // GetInterval returns two hours, DeadlineToStart becomes 12:00, and later
                // identities may get a slightly later time.
                AssignmentCreationForm form = new AssignmentCreationForm()
                {
                    Id = assignmentGuid,
                    Description = description,
                    AssignmentCode = assignmentCode,
                    Executor = identity,
                    IsActive = isActive,
                    DeadlineToStart = deadlineToStart != null ? (DateTime?)runtime.RuntimeDateTimeNow.Add(HelperDateTime.GetInterval(deadlineToStart)) : null,
                    DeadlineToComplete = deadlineToComplete != null ? (DateTime?)runtime.RuntimeDateTimeNow.Add(HelperDateTime.GetInterval(deadlineToComplete)) : null,
                    Name = assignmentName,
                    Observers = observers.Select(observer => observer.Identity).ToList(),
                    Tags = tags
                };

                // Creation is sequential; if one CreateAsync throws, the calls for earlier
                // identities have already completed and later identities are not processed.
                await processInstance.AssignmentManager.CreateAsync(form).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Deletes every assignment of this process with the given code, soft or hard according to
        /// IsHardRemoval. Unlike Change and CheckDeadline, the filter sets no IsDeleted condition.
        /// </summary>
        public virtual async Task ActionAssignmentDeleteAsync(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            var code = GetParameter<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.AssignmentCode);
            var isHardRemoval = bool.Parse(GetParameter<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.IsHardRemoval));
            // The code is compared through CodeEquals and the process through ProcessIdEqual, both
            // with the same false argument used by the other filters in this plugin.
            AssignmentFilter filter = new AssignmentFilter().ProcessIdEqual(processInstance.ProcessId, false).CodeEquals(code, false);

            var assignments = await runtime.PersistenceProvider.GetAssignmentsAsync(filter, null, null).ConfigureAwait(false);

            foreach (var assignment in assignments)
            {
                if (isHardRemoval)
                {
                    await processInstance.AssignmentManager.DeleteHardAsync(assignment.AssignmentId).ConfigureAwait(false);
                }
                else
                {
                    await processInstance.AssignmentManager.DeleteSoftAsync(assignment.AssignmentId).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Applies a partial update to every non-deleted assignment of this process with the given
        /// code. Each Change* flag decides both whether its value is read and whether it is
        /// written, so unflagged fields keep their stored values; executor replacement is applied
        /// on top of that for every assignment.
        /// </summary>
        public virtual async Task ActionAssignmentChangeAsync(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            var code = GetParameter<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.AssignmentCode);
            var replacementExecutors = JsonConvert.DeserializeObject<List<ReplacementExecutor>>(GetParameter<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.ReplacementExecutors));
            // All six Change* flags are parsed with bool.Parse, so each must be present as "true"
            // or "false" even when its field is not meant to change.
            var changeStatus = bool.Parse(GetParameter<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.ChangeStatus));
            var changeState = bool.Parse(GetParameter<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.ChangeState));
            var changeDeadlineToStart = bool.Parse(GetParameter<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.ChangeDeadlineToStart));
            var changeDeadlineToComplete = bool.Parse(GetParameter<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.ChangeDeadlineToComplete));
            var changeTags = bool.Parse(GetParameter<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.ChangeTags));
            var changeObservers = bool.Parse(GetParameter<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.ChangeObservers));

            // Stays null unless changeStatus is set; the value is only written when the same flag
            // is true, so null never reaches an assignment by this path.
            string status = null;
            if (changeStatus) 
            {
                status = GetParameter<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.StatusState);
            }

            // The default true only matters if changeState is false, and then it is never written.
            var isActive = true;
            if (changeState)
            {
                isActive = bool.Parse(GetParameter<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.IsActive));
            }

            string deadlineToStart = null;
            if (changeDeadlineToStart)
            {
                // With the flag set but no value, deadlineToStart stays null and the loop clears
                // the stored start deadline.
                deadlineToStart = GetParameterOrDefault<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.DeadlineToStart);
            }

            string deadlineToComplete = null;
            if (changeDeadlineToComplete)
            {
                // Same rule for the complete deadline: flag set and no value clears it.
                deadlineToComplete = GetParameterOrDefault<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.DeadlineToComplete);
            }

            List<string> observers = null;
            if (changeObservers)
            {
                // Here Observers is a JSON array of identity strings, stored as given.
                observers = JsonConvert.DeserializeObject<List<string>>(GetParameter<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.Observers));
            }

            List<string> tags = null;
            if (changeTags)
            {
                tags = JsonConvert.DeserializeObject<List<string>>(GetParameter<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.Tags));
            }

            // Excludes deleted assignments, so a soft-deleted assignment is not modified by this
            // action.
            AssignmentFilter filter = new AssignmentFilter().ProcessIdEqual(processInstance.ProcessId, false).CodeEquals(code, false).IsDeleted(false);
            var actorDefinitions = processInstance.ProcessScheme.Actors;
            var assignments = await runtime.PersistenceProvider.GetAssignmentsAsync(filter, null, null).ConfigureAwait(false);
            // The replacement map is built once from the loaded assignments; its keys are old
            // executor identities and its values new ones.
            var replacements = await GetReplacementExecutorIdentities(runtime, processInstance, replacementExecutors, actorDefinitions, assignments, token).ConfigureAwait(false);

            foreach (var assignment in assignments)
            {
                if (changeStatus)
                {
                    assignment.StatusState = status;
                }

                if (changeState)
                {
                    assignment.IsActive = isActive;
                }

                if (changeDeadlineToStart)
                {
                    assignment.DeadlineToStart = deadlineToStart != null ? (DateTime?)runtime.RuntimeDateTimeNow.Add(HelperDateTime.GetInterval(deadlineToStart)) : null;
                }

                if (changeDeadlineToComplete)
                {
                    assignment.DeadlineToComplete = deadlineToComplete != null ? (DateTime?)runtime.RuntimeDateTimeNow.Add(HelperDateTime.GetInterval(deadlineToComplete)) : null;
                }

                if (changeObservers)
                {
                    assignment.Observers = observers;
                }

                if (changeTags)
                {
                    assignment.Tags = tags;
                }

                // Only an exact key match replaces the executor; with the map {u1: u5}, an
                // assignment held by u1 moves to u5 and one held by u2 is left alone.
                if (replacements.ContainsKey(assignment.Executor))
                {
                    assignment.Executor = replacements[assignment.Executor];
                }
                // ChangeAsync is called for every matched assignment, even when no flag is set and
                // no replacement applies.
                await processInstance.AssignmentManager.ChangeAsync(assignment).ConfigureAwait(false);
            }            
        }

        /// <summary>
        /// Resolves executors to a distinct set of identities. Actor executors are looked up by
        /// actor Name and their rule is evaluated with the definition's Value; an actor name with
        /// no definition contributes nothing and raises no error. Non-actor executors add Value
        /// directly.
        /// </summary>
        private static async Task<HashSet<string>> GetExecutorIdentities(WorkflowRuntime runtime, ProcessInstance processInstance, IEnumerable<Executor> executors, IReadOnlyCollection<ActorDefinition> actors, CancellationToken token)
        {
            var identities = new HashSet<string>();

            foreach (var executor in executors)
            {
                if (executor.IsActor)
                {
                    var actorDefinition = actors.FirstOrDefault(a => a.Name == executor.Value);
                    if (actorDefinition != null)
                    {
                        var actorIdentities = await runtime.AuthorizationRuleExecutor.GetIdentitiesAsync(processInstance, actorDefinition.Rule, actorDefinition.Value, token).ConfigureAwait(false);
                        foreach (var actorIdentity in actorIdentities)
                        {
                            identities.Add(actorIdentity);
                        }
                    }
                }
                else identities.Add(executor.Value);
            }

            return identities;
        }

        /// <summary>
        /// Builds a map from old executor identity to new identity; entries are applied in order
        /// and a later entry overwrites an earlier one for the same key.
        /// </summary>
        private static async Task<Dictionary<string, string>> GetReplacementExecutorIdentities(WorkflowRuntime runtime, ProcessInstance processInstance, IEnumerable<ReplacementExecutor> replacementExecutors, IReadOnlyCollection<ActorDefinition> actors, IReadOnlyCollection<Assignment> assignments, CancellationToken token)
        {
            var replacements = new Dictionary<string, string>();

            foreach (var replacementExecutor in replacementExecutors)
            {
                if (replacementExecutor.OldExecutor.IsActor)
                {
                    // Old actor executors are matched against the actor's Name. The rule is then
                    // evaluated with the definition's Value.
                    var actorDefinition = actors.FirstOrDefault(a => a.Name == replacementExecutor.OldExecutor.Value);
                    if (actorDefinition != null)
                    {
                        var actorIdentities = await runtime.AuthorizationRuleExecutor.GetIdentitiesAsync(processInstance, actorDefinition.Rule, actorDefinition.Value, token).ConfigureAwait(false);
                        foreach (var actorIdentity in actorIdentities)
                        {
                            // Every identity the actor rule yields becomes a key, whether or not
                            // it holds one of the assignments; only keys equal to an assignment's
                            // Executor have effect in the caller.
                            replacements[actorIdentity] = replacementExecutor.NewExecutor.Identity;
                        }
                    }
                }
                else
                {
                    // A non-actor entry with null Value maps the current executor of every loaded
                    // assignment to the new identity; a specific entry placed after it still
                    // overrides it for its own key.
                    if (replacementExecutor.OldExecutor.Value == null) //edge case
                    {
                        foreach (var assignment in assignments)
                            replacements[assignment.Executor] = replacementExecutor.NewExecutor.Identity;
                    }
                    else replacements[replacementExecutor.OldExecutor.Value] = replacementExecutor.NewExecutor.Identity;
                }
            }

            return replacements;
        }

        /// <summary>
        /// Returns a fresh string with the same content as the shared static default, which
        /// WithStatuses may have changed for all instances.
        /// </summary>
        public static string DefaultStatus
        {
            get 
            { 
                return string.Copy(_defaultDefaultStatus); 
            }
        }

        /// <summary>
        /// Replaces the shared status list and default for every plugin instance. The list
        /// reference itself is stored, so later changes the caller makes to it show up in
        /// GetStatuses and the dropdowns.
        /// </summary>
        public void WithStatuses(List<string> statuses, string defaultStatus)
        {
            // A null or empty list is rejected before anything is assigned, so a failed call
            // leaves the previous statuses in place.
            if(statuses == null || statuses.Count<1)
            {
                throw new Exception("Minimum number of statuses is one");
            }

            // The default must be an exact, case-sensitive member of the list; for example,
            // "created" is rejected against a list holding "Created".
            if(!statuses.Contains(defaultStatus))
            {
                throw new Exception("The list of statuses does not contain a default value");
            }

            _statuses = statuses;
            _defaultDefaultStatus = defaultStatus;
        }

        /// <summary>
        /// Fills the built-in list only when no list exists, so a list set by WithStatuses before
        /// OnPluginAdd is kept. With the unchanged default the list is Created, In Progress,
        /// Completed, Declined.
        /// </summary>
        private static void InitStatuses()
        {
            if (_statuses == null)
            {
                _statuses = new List<string>()
                {
                    _defaultDefaultStatus,
                    DefaultStartStatus,
                    DefaultCompletedStatus,
                    DefaultDeclinedStatus
                };
            }
        }

        /// <summary>
        /// Returns a new list on each call, so callers can modify it without touching the shared
        /// one; Enumerable.Select throws ArgumentNullException while _statuses is still null.
        /// </summary>
        public static List<string> GetStatuses()
        {
            return _statuses.Select(s => s).ToList();
        }
        

        /// <summary>
        /// Calls every registration hook from the base constructor. Overrides in a subclass run
        /// before the subclass constructor body, so they can use that subclass's field initializers
        /// but not values set in its constructor.
        /// </summary>
        public AssignmentPlugin()
        {     
            this.InitialActions();
            this.InitialActionsAsync();
            this.InitialConditions();
            this.InitialConditionsAsync();
            this.InitialFormatsActions();
            this.InitialFormatsActionsAsync();
            this.InitialFormatsConditions();
            this.InitialFormatsConditionsAsync();
            this.InitialActionsAsyncTemplates();
            this.InitialConditionsAsyncTemplates();
            this.InitialExclude();
        }
        /// <summary>
        /// Empty hook that subclasses may override.
        /// </summary>
        protected virtual void InitialExclude()
        {
        }
        /// <summary>
        /// Only makes sure the shared status list exists; statuses set later with WithStatuses
        /// still replace it.
        /// </summary>
        public override void OnPluginAdd(WorkflowRuntime runtime, List<string> schemes = null)
        {
            InitStatuses();
        }

        /// <summary>
        /// Rebuilds the deadline-checking system process each time the runtime starts.
        /// </summary>
        public async override Task OnRuntimeStartAsync(WorkflowRuntime runtime)
        {
            await CreateIfNotExistCheckDeadlinesProcessAsync(runtime).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Deletes the system process instance by its fixed id.
        /// </summary>
        public async Task RemoveSystemProcess(WorkflowRuntime runtime)
        {
            await runtime.DeleteInstanceAsync(_systemProcessId).ConfigureAwait(false);
        }

        /// <summary>
        /// Parses the inline scheme, gives it the fixed scheme id and code with empty defining
        /// parameters, and always deletes any existing system instance first. A new instance is
        /// created only when the setting is on, so turning the setting off removes the process at
        /// the next start.
        /// </summary>
        private async Task CreateIfNotExistCheckDeadlinesProcessAsync(WorkflowRuntime runtime)
        {
            ProcessDefinition pd = runtime.Builder.Parse(SystemSchemeSource, SchemeParsingType.Soft);
            pd.Id = _systemSchemeId;
            pd.Name = SystemSchemeCode;
            pd.DefiningParametersString = DefiningParametersSerializer.Serialize(new Dictionary<string, object>());
            if (await runtime.IsProcessExistsAsync(_systemProcessId).ConfigureAwait(false))
            {
                await runtime.DeleteInstanceAsync(_systemProcessId).ConfigureAwait(false);
            }

            if (Setting_StartAutoCheckDeadlinesProcess)
            {
                // The scheme is stored first and then dropped from the builder's cache, so the
                // instance created next uses the freshly stored definition, including the current
                // interval.
                await runtime.Builder.UpsertProcessInstanceScheme(pd).ConfigureAwait(false);
                runtime.Builder.RemoveSchemeFromCache(_systemSchemeId);
                await runtime.CreateInstanceAsync(new CreateInstanceParams(SystemSchemeCode, _systemProcessId)).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Interpolated verbatim string: doubled quotes become literal quotes and only the interval
        /// setting is substituted, so any literal brace added to this XML would have to be doubled.
        /// The timer moves the process from the initial activity to AssignmentCheckDeadlines, whose
        /// annotations run the check with condition Equal, type All and no code, and an Auto
        /// transition returns it to the initial activity for the next tick.
        /// </summary>
        private string SystemSchemeSource
        {
            get
            {
                return $@"<Process Name=""CheckDeadlines"" CanBeInlined=""false"" Tags="""" LogEnabled=""false""><Designer />
                <Timers>
                    <Timer Name=""checkdeadlines"" Type=""Interval"" Value=""{Setting_CheckDeadlineInterval}"" NotOverrideIfExists=""false"" /> 
                </Timers>
                <Activities>
                    <Activity Name=""InitialActivityCheckDeadlines"" State=""InitialActivityCheckDeadlines"" IsInitial=""true"" IsFinal=""false"" IsForSetState=""true"" DisablePersistTransitionHistory=""true"" IsAutoSchemeUpdate=""true"">
                        <Designer X=""430"" Y=""340"" Hidden=""false"" />
                    </Activity>
                    <Activity Name=""AssignmentCheckDeadlines"" State=""AssignmentCheckDeadlines"" IsInitial=""false"" IsFinal=""false"" IsForSetState=""true"" DisablePersistTransitionHistory=""true"" IsAutoSchemeUpdate=""true"">
                        <Annotations>
                            <Annotation Name=""__customtype""><![CDATA[AssignmentCheckDeadline]]></Annotation>
                            <Annotation Name=""CheckDeadlineCondition""><![CDATA[Equal]]></Annotation>
                            <Annotation Name=""DeadlineType""><![CDATA[All]]></Annotation>
                        </Annotations>
                        <Designer X=""940"" Y=""340"" Hidden=""false"" />
                    </Activity>
                </Activities>
                <Transitions>
                    <Transition Name=""InitialActivity_Activity_1"" To=""AssignmentCheckDeadlines"" From=""InitialActivityCheckDeadlines"" Classifier=""NotSpecified"" AllowConcatenationType=""And"" RestrictConcatenationType=""And"" ConditionsConcatenationType=""And"" DisableParentStateControl=""false"">
                        <Triggers>
                            <Trigger Type=""Timer"" NameRef=""checkdeadlines"" />
                        </Triggers>
                        <Conditions>
                            <Condition Type=""Always"" />
                        </Conditions>
                        <Designer X=""785.6953125"" Y=""312"" Hidden=""false"" />
                    </Transition>
                    <Transition Name=""Activity_InitialActivity_1"" To=""InitialActivityCheckDeadlines"" From=""AssignmentCheckDeadlines"" Classifier=""NotSpecified"" AllowConcatenationType=""And"" RestrictConcatenationType=""And"" ConditionsConcatenationType=""And"" DisableParentStateControl=""false"">
                        <Triggers><Trigger Type=""Auto"" /></Triggers>
                        <Conditions><Condition Type=""Always"" /></Conditions>
                        <Designer X=""788.6953125"" Y=""377"" Hidden=""false"" />
                    </Transition>
                </Transitions>
            </Process>";
            }
        }

        /// <summary>
        /// Interval string placed into the timer's Value; "1minute" applies when no setting is
        /// stored, and a new value only takes effect when the system scheme is rebuilt at the next
        /// start.
        /// </summary>
        public string Setting_CheckDeadlineInterval
        {
            get
            {
                return SettingValue(ParametersAssignmentPlugin.CheckDeadlineInterval, "1minute");
            }
            set
            {
                SetSettingNewValue(ParametersAssignmentPlugin.CheckDeadlineInterval, value);
            }
        }


        /// <summary>
        /// The stored string is compared ordinally with "True"; the setter writes bool.ToString(),
        /// which yields "True" or "False", but a stored "true" reads as false.
        /// </summary>
        public bool Setting_StartAutoCheckDeadlinesProcess
        {
            get
            {
                return bool.TrueString.Equals(SettingValue(ParametersAssignmentPlugin.StartAutoCheckDeadlinesProcess, bool.FalseString));
            }
            set
            {
                SetSettingNewValue(ParametersAssignmentPlugin.StartAutoCheckDeadlinesProcess, value.ToString());
            }
        }

        /// <summary>
        /// Code and both ids are fixed, so each runtime start finds and replaces the same system
        /// scheme and instance.
        /// </summary>
        internal const string SystemSchemeCode = "RenvoVio.Workflow.Plugins.AssigmentPlugin.CheckDeadlines";
        private static readonly Guid _systemProcessId = new Guid("F02D5A80-A2F4-464F-8098-C349CE2AEA7A");
        private static readonly Guid _systemSchemeId = new Guid("7BF7AFA1-AFD5-482D-B090-5A9CE449EB97");


        /// <summary>
        /// Empty hook that subclasses may override.
        /// </summary>
        protected virtual void InitialConditions()
        {
        }
                
        /// <summary>
        /// Binds each async condition key to its evaluator; InitialFormatsConditionsAsync registers
        /// their forms under the same keys.
        /// </summary>
        protected virtual void InitialConditionsAsync()
        {            
            ConditionsAsync.Add(ConditionsAsyncAssignmentPlugin.AssignmentsAny, this.ConditionAssignmentsAnyAsync);
            ConditionsAsync.Add(ConditionsAsyncAssignmentPlugin.AssignmentsAllHaveCertainStatus, this.ConditionAssignmentsAllHaveCertainStatusAsync);
            ConditionsAsync.Add(ConditionsAsyncAssignmentPlugin.AssignmentsAnyHaveCertainStatus, this.ConditionAssignmentsAnyHaveCertainStatusAsync);
        }

        /// <summary>
        /// True as soon as one entry of the Assignments JSON is satisfied by its assignments with
        /// the given status. For example, with status Completed, an All entry for code a holding
        /// Completed and In Progress fails, and an Any entry for code b holding Completed then
        /// makes the result true.
        /// </summary>
        public virtual async Task<bool> ConditionAssignmentsAnyHaveCertainStatusAsync(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            var statesString = GetParameter<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.StatusState);

            // A process with no history entries evaluates to false before the Assignments
            // parameter is looked at.
            var count = await runtime.PersistenceProvider.GetProcessHistoryCountAsync(processInstance.ProcessId).ConfigureAwait(false);
            if (count < 1) return false;

            var codesString = GetParameterOrDefault<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.Assignments);
            if (codesString == null)
            {
                // A missing Assignments parameter throws instead of evaluating to false.
                throw new Exception(); ;
            }

            var codes = JsonConvert.DeserializeObject<List<AssignmentCodeConditionItem>>(codesString);

            foreach (var codeCondition in codes)
            {
                try
                {
                    // No IsDeleted filter is set here; CheckAssignments instead ignores deleted
                    // assignments when matching the status.
                    AssignmentFilter filter = new AssignmentFilter().ProcessIdEqual(processInstance.ProcessId, false).CodeEquals(codeCondition.Code, false);
                    if (!codeCondition.IncludeInactive)
                    {
                        filter = filter.IsActive(true);
                    }

                    var assignments = await runtime.PersistenceProvider.GetAssignmentsAsync(filter, null, null).ConfigureAwait(false);

                    if (assignments == null || assignments.Count == 0)
                    {
                        // A code with no assignments is skipped rather than failing the whole
                        // condition.
                        continue;
                    }

                    if (CheckAssignments(assignments, statesString, codeCondition.Condition)) return true;
                }
                catch (Exception ex)
                {
                    //ignore not working condition
                }
            }

            return false;
        }

        /// <summary>
        /// True only when every entry of the Assignments JSON is satisfied. An entry whose code has
        /// no assignments, or any exception, returns false at once; an empty array such as the
        /// form's default "[]" returns true once the process has history.
        /// </summary>
        public virtual async Task<bool> ConditionAssignmentsAllHaveCertainStatusAsync(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            var statesString = GetParameter<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.StatusState);

            var count = await runtime.PersistenceProvider.GetProcessHistoryCountAsync(processInstance.ProcessId).ConfigureAwait(false);
            if (count < 1) return false;

            var codesString = GetParameterOrDefault<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.Assignments);
            if (codesString == null)
            {
                throw new Exception(); ;
            }

            var codes = JsonConvert.DeserializeObject<List<AssignmentCodeConditionItem>>(codesString);

            bool result = true;
            foreach (var codeCondition in codes)
            {
                try
                {
                    AssignmentFilter filter = new AssignmentFilter().ProcessIdEqual(processInstance.ProcessId, false).CodeEquals(codeCondition.Code, false);
                    if(!codeCondition.IncludeInactive)
                    {
                        filter = filter.IsActive(true);
                    }

                    var assignments = await runtime.PersistenceProvider.GetAssignmentsAsync(filter, null, null).ConfigureAwait(false);

                    if (assignments == null || assignments.Count == 0)
                    {
                        return false;
                    }

                    // Stops at the first entry whose assignments fail the status check.
                    if (!CheckAssignments(assignments, statesString, codeCondition.Condition)) 
                    {
                        result = false;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    //ignore not working condition
                    return false;
                }
            }

            return result;
        }        

        /// <summary>
        /// True when the process has at least one non-deleted assignment of any code, counting only
        /// active ones unless IncludeInactive is "true". A missing IncludeInactive parameter
        /// defaults to "false".
        /// </summary>
        public virtual async Task<bool> ConditionAssignmentsAnyAsync(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            var includeInactiveString = GetParameterOrDefault<ParametersAssignmentPlugin>(parameters, ParametersAssignmentPlugin.IncludeInactive, "false");
            bool includeInactive = bool.Parse(includeInactiveString);

            AssignmentFilter filter = new AssignmentFilter().ProcessIdEqual(processInstance.ProcessId, false).IsDeleted(false); 
            if (!includeInactive)
            {
                filter = filter.IsActive(true);
            }

            var assignments = await runtime.PersistenceProvider.GetAssignmentsAsync(filter, null, null).ConfigureAwait(false);
            return assignments.Any();
        }    

        /// <summary>
        /// Compares status strings exactly and case-sensitively and never counts deleted
        /// assignments. Condition All needs every assignment to match; every other value,
        /// NotCorrect included, needs only one. Callers skip empty lists, which would give true for
        /// All and false otherwise.
        /// </summary>
        private static bool CheckAssignments(List<Assignment> assignments, string status, AssignmentCodeCondition condition)
        {
            if (condition == AssignmentCodeCondition.All)
            {
                return assignments.All(a => (a.StatusState == status && !a.IsDeleted));
            }
            else
            {
                return assignments.Any(a => a.StatusState == status && !a.IsDeleted);
            }
        }
       
        /// <summary>
        /// Empty hook that subclasses may override.
        /// </summary>
        protected virtual void InitialFormatsActions()
        {
        }
       
        /// <summary>
        /// Registers the parameter form for each async action, under the same keys as the handlers.
        /// </summary>
        protected virtual void InitialFormatsActionsAsync()
        {
            ActionsAsyncFormats.Add(ActionsAsyncAssignmentPlugin.AssignmentCreate, FormatAssignmentCreate);
            ActionsAsyncFormats.Add(ActionsAsyncAssignmentPlugin.AssignmentDelete, FormatAssignmentsDelete);
            ActionsAsyncFormats.Add(ActionsAsyncAssignmentPlugin.AssignmentChange, FormatAssignmentChange);
            ActionsAsyncFormats.Add(ActionsAsyncAssignmentPlugin.AssignmentCheckDeadline, FormatAssignmentCheckDeadline);
        }

        /// <summary>
        /// Only the create and change actions get a custom form template; delete and deadline check
        /// use the generated parameter list.
        /// </summary>
        protected virtual void InitialActionsAsyncTemplates()
        {
            ActionsAsyncTemplates[ActionsAsyncAssignmentPlugin.AssignmentCreate] = "customforms_assignmentplugin_assignmentcreateform";
            ActionsAsyncTemplates[ActionsAsyncAssignmentPlugin.AssignmentChange] = "customforms_assignmentplugin_assignmentchangeform";
        }

        /// <summary>
        /// Both status conditions use the same form template, matching their shared parameter list.
        /// </summary>
        protected virtual void InitialConditionsAsyncTemplates()
        {
            ConditionsAsyncTemplates[ConditionsAsyncAssignmentPlugin.AssignmentsAllHaveCertainStatus] = "customforms_assignmentplugin_assignmentshavestatus";
            ConditionsAsyncTemplates[ConditionsAsyncAssignmentPlugin.AssignmentsAnyHaveCertainStatus] = "customforms_assignmentplugin_assignmentshavestatus";
        }

        /// <summary>
        /// Empty hook that subclasses may override.
        /// </summary>
        protected virtual void InitialFormatsConditions()
        {
        }
       
        /// <summary>
        /// Registers the parameter form for each async condition under the same key as its
        /// evaluator.
        /// </summary>
        protected virtual void InitialFormatsConditionsAsync()
        {
            ConditionsAsyncFormats.Add(ConditionsAsyncAssignmentPlugin.AssignmentsAllHaveCertainStatus, FormatAssignmentsAllHaveCertainStatus);
            ConditionsAsyncFormats.Add(ConditionsAsyncAssignmentPlugin.AssignmentsAnyHaveCertainStatus, FormatAssignmentsAnyHaveCertainStatus);
            ConditionsAsyncFormats.Add(ConditionsAsyncAssignmentPlugin.AssignmentsAny, FormatAssignmentsAny);
        }

        /// <summary>
        /// Parameters read by ActionAssignmentCreateAsync; Executors, Tags and Observers are
        /// TextAreas because they hold JSON arrays.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatAssignmentCreate()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    // Each Name comes from the same ParametersAssignmentPlugin member the action
                    // passes to GetParameter, and the title is that name split into words.
                    Type = ParameterType.Text,
                    Name = ParametersAssignmentPlugin.AssignmentCode.GetName(),
                    Title = ParametersAssignmentPlugin.AssignmentCode.GetName().CamelCasingToPhrase(true),
                    IsRequired = true,
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = ParametersAssignmentPlugin.AssignmentName.GetName(),
                    Title = ParametersAssignmentPlugin.AssignmentName.GetName().CamelCasingToPhrase(true),
                    IsRequired = true,
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.TextArea,
                    Name = ParametersAssignmentPlugin.Description.GetName(),
                    Title = ParametersAssignmentPlugin.Description.GetName().CamelCasingToPhrase(true),
                    IsRequired = false,
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.TextArea,
                    Name = ParametersAssignmentPlugin.Executors.GetName(),
                    Title = ParametersAssignmentPlugin.Executors.GetName().CamelCasingToPhrase(true),
                    IsRequired = true,
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = ParametersAssignmentPlugin.DeadlineToStart.GetName(),
                    Title = ParametersAssignmentPlugin.DeadlineToStart.GetName().CamelCasingToPhrase(true),
                    Comment = "Format: 1y 1mm 1d 1h 1m 1s",
                    IsRequired = false
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = ParametersAssignmentPlugin.DeadlineToComplete.GetName(),
                    Title = ParametersAssignmentPlugin.DeadlineToComplete.GetName().CamelCasingToPhrase(true),
                    Comment = "Format: 1y 1mm 1d 1h 1m 1s",
                    IsRequired = false
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.TextArea,
                    Name = ParametersAssignmentPlugin.Tags.GetName(),
                    Title = ParametersAssignmentPlugin.Tags.GetName().CamelCasingToPhrase(true),
                    IsRequired = false
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.TextArea,
                    Name = ParametersAssignmentPlugin.Observers.GetName(),
                    Title = ParametersAssignmentPlugin.Observers.GetName().CamelCasingToPhrase(true),
                    IsRequired = false
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Checkbox,
                    Name = ParametersAssignmentPlugin.IsActive.GetName(),
                    Title = ParametersAssignmentPlugin.IsActive.GetName().CamelCasingToPhrase(true),
                    IsRequired = true,
                    DefaultValue = true.ToLowerCaseString()
                }
            };
        }

        /// <summary>
        /// Parameters read by ActionAssignmentDeleteAsync; the checkbox default "false" is accepted
        /// by bool.Parse.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatAssignmentsDelete()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = ParametersAssignmentPlugin.AssignmentCode.GetName(),
                    Title = ParametersAssignmentPlugin.AssignmentCode.GetName().CamelCasingToPhrase(true),
                    IsRequired = true,
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Checkbox,
                    Name = ParametersAssignmentPlugin.IsHardRemoval.GetName(),
                    Title = ParametersAssignmentPlugin.IsHardRemoval.GetName().CamelCasingToPhrase(true),
                    IsRequired = true,
                    DefaultValue = false.ToLowerCaseString()
                }
            };
        }

        /// <summary>
        /// Parameters read by ActionAssignmentChangeAsync. The status dropdown is built from
        /// GetStatuses each time the form is requested, so it reflects the current shared list; the
        /// checkboxes in the InvisibleParameters region supply the Change* flags that decide which
        /// fields the action writes.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatAssignmentChange()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = ParametersAssignmentPlugin.AssignmentCode.GetName(),
                    Title = ParametersAssignmentPlugin.AssignmentCode.GetName().CamelCasingToPhrase(true),
                    IsRequired = true,
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Dropdown,
                    Name = ParametersAssignmentPlugin.StatusState.GetName(),
                    Title = ParametersAssignmentPlugin.StatusState.GetName().CamelCasingToPhrase(true),
                    IsRequired = true,
                    DropdownValues = GetStatuses().Select(st => new DropdownValue(st)).ToList()
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Checkbox,
                    Name = ParametersAssignmentPlugin.IsActive.GetName(),
                    Title = ParametersAssignmentPlugin.IsActive.GetName().CamelCasingToPhrase(true),
                    IsRequired = false,
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.TextArea,
                    Name = ParametersAssignmentPlugin.ReplacementExecutors.GetName(),
                    Title = ParametersAssignmentPlugin.ReplacementExecutors.GetName().CamelCasingToPhrase(true),
                    IsRequired = true,
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = ParametersAssignmentPlugin.DeadlineToStart.GetName(),
                    Title = ParametersAssignmentPlugin.DeadlineToStart.GetName().CamelCasingToPhrase(true),
                    Comment = "Format: 1y 1mm 1d 1h 1m 1s",
                    IsRequired = false
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = ParametersAssignmentPlugin.DeadlineToComplete.GetName(),
                    Title = ParametersAssignmentPlugin.DeadlineToComplete.GetName().CamelCasingToPhrase(true),
                    Comment = "Format: 1y 1mm 1d 1h 1m 1s",
                    IsRequired = false
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.TextArea,
                    Name = ParametersAssignmentPlugin.Tags.GetName(),
                    Title = ParametersAssignmentPlugin.Tags.GetName().CamelCasingToPhrase(true),
                    IsRequired = false
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.TextArea,
                    Name = ParametersAssignmentPlugin.Observers.GetName(),
                    Title = ParametersAssignmentPlugin.Observers.GetName().CamelCasingToPhrase(true),
                    IsRequired = false
                },

                #region InvisibleParameters
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Checkbox,
                    Name = ParametersAssignmentPlugin.ChangeStatus.GetName(),
                    Title = ParametersAssignmentPlugin.ChangeStatus.GetName().CamelCasingToPhrase(true),
                    IsRequired = false
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Checkbox,
                    Name = ParametersAssignmentPlugin.ChangeState.GetName(),
                    Title = ParametersAssignmentPlugin.ChangeState.GetName().CamelCasingToPhrase(true),
                    IsRequired = false
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Checkbox,
                    Name = ParametersAssignmentPlugin.ChangeDeadlineToStart.GetName(),
                    Title = ParametersAssignmentPlugin.ChangeDeadlineToStart.GetName().CamelCasingToPhrase(true),
                    IsRequired = false
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Checkbox,
                    Name = ParametersAssignmentPlugin.ChangeDeadlineToComplete.GetName(),
                    Title = ParametersAssignmentPlugin.ChangeDeadlineToComplete.GetName().CamelCasingToPhrase(true),
                    IsRequired = false
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Checkbox,
                    Name = ParametersAssignmentPlugin.ChangeTags.GetName(),
                    Title = ParametersAssignmentPlugin.ChangeTags.GetName().CamelCasingToPhrase(true),
                    IsRequired = false
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Checkbox,
                    Name = ParametersAssignmentPlugin.ChangeObservers.GetName(),
                    Title = ParametersAssignmentPlugin.ChangeObservers.GetName().CamelCasingToPhrase(true),
                    IsRequired = false
                }
                #endregion
            };
        }

        /// <summary>
        /// Parameters read by ActionAssignmentCheckDeadlineAsync; leaving AssignmentCode empty
        /// scans assignments of every process.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatAssignmentCheckDeadline()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    // Optional here, matching the GetParameterOrDefault read in the action.
                    Type = ParameterType.Text,
                    Name = ParametersAssignmentPlugin.AssignmentCode.GetName(),
                    Title = ParametersAssignmentPlugin.AssignmentCode.GetName().CamelCasingToPhrase(true),
                    IsRequired = false,
                    Comment = "If not set will be check all assignments"
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Dropdown,
                    Name = ParametersAssignmentPlugin.CheckDeadlineCondition.GetName(),
                    Title = ParametersAssignmentPlugin.CheckDeadlineCondition.GetName().CamelCasingToPhrase(true),
                    IsRequired = true,
                    DropdownValues = HelperEnum.ToDropdownList<AssignmentCheckDeadlineCondition>(true, AssignmentCheckDeadlineCondition.NotCorrect)
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Dropdown,
                    Name = ParametersAssignmentPlugin.DeadlineType.GetName(),
                    Title = ParametersAssignmentPlugin.DeadlineType.GetName().CamelCasingToPhrase(true),
                    IsRequired = true,
                    DropdownValues = HelperEnum.ToDropdownList<AssignmentDeadlineType>(true, AssignmentDeadlineType.NotCorrect)
                },
            };
        }

        /// <summary>
        /// Delegates to the shared form so both status conditions expose identical parameters.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatAssignmentsAllHaveCertainStatus()
        {
            return FormatAssignmentsHaveCertainStatus();
        }

        /// <summary>
        /// Delegates to the shared form so both status conditions expose identical parameters.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatAssignmentsAnyHaveCertainStatus()
        {
            return FormatAssignmentsHaveCertainStatus();
        }

        /// <summary>
        /// StatusState is a dropdown of the current statuses; Assignments is a JSON array of code,
        /// condition and includeInactive entries read into AssignmentCodeConditionItem.
        /// </summary>
        private static List<CodeActionParameterDefinition> FormatAssignmentsHaveCertainStatus() 
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Dropdown,
                    Name = ParametersAssignmentPlugin.StatusState.GetName(),
                    Title = ParametersAssignmentPlugin.StatusState.GetName().CamelCasingToPhrase(true),
                    IsRequired = true,
                    DropdownValues = GetStatuses().Select(st => new DropdownValue(st)).ToList()
                },
                new CodeActionParameterDefinition()
                {
                     Type = ParameterType.TextArea,
                    Name = ParametersAssignmentPlugin.Assignments.GetName(),
                    Title = ParametersAssignmentPlugin.Assignments.GetName().CamelCasingToPhrase(true),
                    Comment = "Example: [{'code':'code1','condition':'all','includeInactive':false}]",
                    DefaultValue = "[]",
                    DropdownValues = HelperEnum.ToDropdownList<AssignmentCodeCondition>(true, AssignmentCodeCondition.NotCorrect),
                    IsRequired = true
                },
            };
        }

        /// <summary>
        /// The only parameter of ConditionAssignmentsAnyAsync; its default matches the "false"
        /// fallback the condition uses.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatAssignmentsAny()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Checkbox,
                    Name = ParametersAssignmentPlugin.IncludeInactive.GetName(),
                    Title = ParametersAssignmentPlugin.IncludeInactive.GetName().CamelCasingToPhrase(true),
                    IsRequired = true,
                    DefaultValue = false.ToLowerCaseString()
                }
            };
        }

        /// <summary>
        /// One entry of the Executors JSON, also used as the old side of a replacement; the
        /// resolvers branch on IsActor and use Value.
        /// </summary>
        private class Executor
        {
            public string Value { get; set; } //Имя Actor`а (Actor.Name) либо Identity пользователя
            public string Name { get; set; }  //Отображаемое имя Actor`а (Actor.Value) либо DisplayName пользователя

            public bool IsActor { get; set; } //Является ли Value именем Actor`а, либо Identity пользователя
        }
        /// <summary>
        /// One entry of the ReplacementExecutors JSON: OldExecutor selects which current executors
        /// to replace and NewExecutor.Identity is the value written.
        /// </summary>
        private class ReplacementExecutor
        {
            public Executor OldExecutor { get; set; }
            public UserIdentity NewExecutor { get; set; }
        }

        
        /// <summary>
        /// One entry of the Assignments condition JSON: Condition All requires every assignment of
        /// Code to have the status, other values need one, and IncludeInactive false adds an
        /// IsActive(true) filter.
        /// </summary>
        private class AssignmentCodeConditionItem
        {
            public string Code { get; set; }
            public AssignmentCodeCondition Condition { get; set; }
            public bool IncludeInactive { get; set; }
        }
    }
}
