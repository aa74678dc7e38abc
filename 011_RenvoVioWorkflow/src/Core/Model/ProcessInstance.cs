using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Model
{
    /// <summary>
    /// A running process: its identity, its scheme, its position in the scheme and its
    /// parameters. The position (current and previous activity and state, command, identities)
    /// is kept as system parameters of DefaultDefinitions in the parameter collection, so it is
    /// read, copied and persisted like any other parameter.
    /// </summary>
    public sealed class ProcessInstance
    {
        private const string LastErrorMessageParameterName = "LastErrorMessage";
        private const string LastErrorTypeParameterName = "LastErrorType";
        private const string LastErrorDetailsParameterName = "LastErrorDetails";

        private ParametersCollection _processParameters;
        private ActivityDefinition _startTransitionalProcessActivity;

        private ProcessInstance()
        {
        }

        /// <summary>
        /// A new instance is its own root until RootProcessId is set. The calendar is taken from
        /// the scheme and the creation date from the runtime clock; persistence overwrites both
        /// when it fills an existing process.
        /// </summary>
        public static ProcessInstance Create(WorkflowRuntime runtime, Guid schemeId, Guid processId,
            ProcessDefinition processDefinition, bool isObsolete = false, string tenantId = null)
        {
            if (runtime == null)
            {
                throw new ArgumentNullException(nameof(runtime));
            }

            if (processDefinition == null)
            {
                throw new ArgumentNullException(nameof(processDefinition));
            }

            var processInstance = new ProcessInstance
            {
                RuntimeOwner = runtime,
                SchemeId = schemeId,
                ProcessId = processId,
                RootProcessId = processId,
                ProcessScheme = processDefinition,
                IsSchemeObsolete = isObsolete,
                TenantId = tenantId,
                CalendarName = processDefinition.CalendarName,
                CreationDate = runtime.RuntimeDateTimeNow
            };

            processInstance._processParameters = new ParametersCollection(processInstance);
            return processInstance;
        }

        /// <summary>
        /// A snapshot of the instance. The parameters are cloned one by one, so later writes to
        /// either instance do not reach the other; the scheme, the runtime and the parent chain are
        /// shared. A stored previous snapshot is not copied, so snapshots never form a chain.
        /// </summary>
        public ProcessInstance Clone()
        {
            var clone = (ProcessInstance) MemberwiseClone();
            clone._processParameters = new ParametersCollection(
                _processParameters
                    .Where(p => !p.Name.Equals(DefaultDefinitions.ParameterPreviousProcessInstance.Name, StringComparison.Ordinal))
                    .Select(p => p.Clone()),
                clone);
            clone._assignmentManager = null;
            return clone;
        }

        #region Identity

        public Guid ProcessId { get; private set; }

        public Guid SchemeId { get; private set; }

        public string SchemeCode => ProcessScheme?.Name;

        public string TenantId { get; private set; }

        public Guid RootProcessId { get; set; }

        public Guid? ParentProcessId { get; set; }

        /// <summary>
        /// A subprocess runs a subprocess scheme. The parent id covers an instance whose scheme
        /// was not marked.
        /// </summary>
        public bool IsSubprocess => ParentProcessId.HasValue || ProcessScheme?.IsSubprocessScheme == true;

        public string SubprocessName { get; set; }

        /// <summary>
        /// The in-memory parents of a subprocess running on the caller's thread, from the root
        /// down to the direct parent. Null for a root process and for a subprocess started on
        /// another thread.
        /// </summary>
        public ImmutableList<ProcessInstance> ParentProcesses { get; set; }

        public WorkflowRuntime RuntimeOwner { get; private set; }

        public ProcessDefinition ProcessScheme { get; internal set; }

        public bool IsSchemeObsolete { get; internal set; }

        public string CalendarName { get; set; }

        public DateTime CreationDate { get; set; }

        /// <summary>
        /// Execution logging follows the LogEnabled flag of the scheme.
        /// </summary>
        public bool LogEnabled => ProcessScheme?.LogEnabled == true;

        /// <summary>
        /// Actions, rules and external parameters of a subprocess are looked up under the code of
        /// its root scheme.
        /// </summary>
        public string GetSchemeCodeForActionCall()
        {
            return ProcessScheme.GetSchemeCodeForActionCall();
        }

        #endregion

        #region Current position

        /// <summary>
        /// Throws ActivityNotFoundException when the current activity name is empty or is not in
        /// the scheme.
        /// </summary>
        public ActivityDefinition CurrentActivity => ProcessScheme.FindActivity(CurrentActivityName);

        public string CurrentActivityName
        {
            get => GetSystemParameterString(DefaultDefinitions.ParameterCurrentActivity);
            set => SetSystemParameter(DefaultDefinitions.ParameterCurrentActivity, value);
        }

        public string CurrentState
        {
            get => GetSystemParameterString(DefaultDefinitions.ParameterCurrentState);
            set => SetSystemParameter(DefaultDefinitions.ParameterCurrentState, value);
        }

        /// <summary>
        /// The command being executed; empty for automatic and timer transitions.
        /// </summary>
        public string CurrentCommand
        {
            get => GetSystemParameterString(DefaultDefinitions.ParameterCurrentCommand);
            set => SetSystemParameter(DefaultDefinitions.ParameterCurrentCommand, value);
        }

        public string PreviousActivityName => GetSystemParameterString(DefaultDefinitions.ParameterPreviousActivity);

        public string PreviousState => GetSystemParameterString(DefaultDefinitions.ParameterPreviousState);

        public string PreviousActivityForDirectName => GetSystemParameterString(DefaultDefinitions.ParameterPreviousActivityForDirect);

        public string PreviousActivityForReverseName => GetSystemParameterString(DefaultDefinitions.ParameterPreviousActivityForReverse);

        public string PreviousStateForDirect => GetSystemParameterString(DefaultDefinitions.ParameterPreviousStateForDirect);

        public string PreviousStateForReverse => GetSystemParameterString(DefaultDefinitions.ParameterPreviousStateForReverse);

        /// <summary>
        /// The activity whose implementation is executed in the current step.
        /// </summary>
        public ActivityDefinition ExecutedActivity { get; internal set; }

        /// <summary>
        /// The state of the executed activity. An activity without a state keeps the current
        /// state, as the transition does.
        /// </summary>
        public string ExecutedActivityState =>
            !string.IsNullOrEmpty(ExecutedActivity?.State) ? ExecutedActivity.State : CurrentState;

        public TransitionDefinition ExecutedTransition { get; internal set; }

        /// <summary>
        /// The name of the timer that triggered the execution; empty for other triggers.
        /// </summary>
        public string ExecutedTimer { get; internal set; }

        public DateTime? LastTransitionDate { get; set; }

        public DateTime? StartTransitionTime { get; set; }

        /// <summary>
        /// True while the executor previews the path of the process, running only pre-execution
        /// implementations.
        /// </summary>
        public bool IsPreExecution { get; set; }

        /// <summary>
        /// The activity the running chain of transitions started from.
        /// </summary>
        internal ActivityDefinition StartTransitionalProcessActivity => _startTransitionalProcessActivity;

        /// <summary>
        /// Starts a new chain of transitions from the activity, or from the current activity when
        /// it is null. What the previous chain executed, and a break request it left, are
        /// cleared.
        /// </summary>
        public void SetStartTransitionalProcessActivity(ActivityDefinition activity)
        {
            var currentActivityName = CurrentActivityName;
            _startTransitionalProcessActivity = activity ?? (string.IsNullOrEmpty(currentActivityName)
                ? null
                : ProcessScheme.Activities.FirstOrDefault(a => a.Name.Equals(currentActivityName, StringComparison.Ordinal)));

            ExecutedActivity = null;
            ExecutedTransition = null;
            ClearBreakRequestToken();
        }

        /// <summary>
        /// Moves the process to the activity right after the running action; the actions after it
        /// are not executed.
        /// </summary>
        public void SetActivityAfterActionExecution(string activityName)
        {
            BreakRequestToken = BreakRequestToken.Create(ProcessScheme.FindActivity(activityName), true);
        }

        /// <summary>
        /// Moves the process to the activity once the executed activity has completed.
        /// </summary>
        public void SetActivityAfterActivityExecution(string activityName)
        {
            BreakRequestToken = BreakRequestToken.Create(ProcessScheme.FindActivity(activityName), false);
        }

        /// <summary>
        /// Like SetActivityAfterActionExecution, with the set-state activity of the state.
        /// </summary>
        public void SetStateAfterActionExecution(string stateName)
        {
            BreakRequestToken = BreakRequestToken.Create(ProcessScheme.FindSetStateActivity(stateName), true);
        }

        /// <summary>
        /// Like SetActivityAfterActivityExecution, with the set-state activity of the state.
        /// </summary>
        public void SetStateAfterActivityExecution(string stateName)
        {
            BreakRequestToken = BreakRequestToken.Create(ProcessScheme.FindSetStateActivity(stateName), false);
        }

        #endregion

        #region Identities

        /// <summary>
        /// The user who executes the command.
        /// </summary>
        public string IdentityId { get; set; }

        /// <summary>
        /// The user on whose behalf the command is executed.
        /// </summary>
        public string ImpersonatedIdentityId { get; set; }

        /// <summary>
        /// The identities allowed to move the process on, gathered during pre-execution. Null when
        /// they were not gathered.
        /// </summary>
        public List<string> IdentityIds
        {
            get
            {
                var value = FindSystemParameter(DefaultDefinitions.ParameterIdentityIds)?.Value;
                return value as List<string> ?? (value as IEnumerable<string>)?.ToList();
            }
        }

        #endregion

        #region Parameters

        /// <summary>
        /// All parameters of the instance, system ones included.
        /// </summary>
        public ParametersCollection ProcessParameters => _processParameters;

        /// <summary>
        /// The parameters of a finished subprocess while they are merged into this parent.
        /// </summary>
        public ParametersCollection MergedSubprocessParameters { get; set; }

        /// <summary>
        /// The parameter text of the running action as written in the scheme, before @-names were
        /// substituted.
        /// </summary>
        public string ActionParameterBeforeSubstitution { get; internal set; }

        public IWorkflowExternalParametersProvider ExternalParametersProvider => RuntimeOwner?.ExternalParametersProvider;

        public ParameterDefinitionWithValue GetParameter(string name)
        {
            return _processParameters.GetParameter(name);
        }

        public T GetParameter<T>(string name)
        {
            return _processParameters.GetParameter<T>(name);
        }

        public Task<ParameterDefinitionWithValue> GetParameterAsync(string name)
        {
            return _processParameters.GetParameterAsync(name);
        }

        public Task<T> GetParameterAsync<T>(string name)
        {
            return _processParameters.GetParameterAsync<T>(name);
        }

        public void SetParameter<T>(string name, T value, ParameterPurpose purposeIfMissing = ParameterPurpose.Temporary)
        {
            _processParameters.SetParameter(name, value, purposeIfMissing);
        }

        public Task SetParameterAsync<T>(string name, T value, ParameterPurpose purposeIfMissing = ParameterPurpose.Temporary)
        {
            return _processParameters.SetParameterAsync(name, value, purposeIfMissing);
        }

        public void SetImplicitSerializedParameter(string name, string value, ParameterPurpose purposeIfMissing = ParameterPurpose.Temporary)
        {
            _processParameters.SetImplicitSerializedParameter(name, value, purposeIfMissing);
        }

        /// <summary>
        /// Adds the parameter, replacing one of the same name.
        /// </summary>
        public void AddParameter(ParameterDefinitionWithValue parameter)
        {
            _processParameters.AddParameter(parameter);
        }

        public void AddParameters(IEnumerable<ParameterDefinitionWithValue> parameters)
        {
            _processParameters.AddParameters(parameters);
        }

        /// <summary>
        /// Clears the value (or the part named by a dotted path); the cleared value is saved as a
        /// change.
        /// </summary>
        public void RemoveParameter(string name)
        {
            _processParameters.RemoveParameter(name);
        }

        public bool IsParameterExisting(string name)
        {
            return _processParameters.IsParameterExisting(name);
        }

        public void InitPersistenceParametersFromScheme()
        {
            _processParameters.InitPersistenceParametersFromScheme();
        }

        #endregion

        #region Root process parameters

        /// <summary>
        /// The persisted parameter of the root process, read from the in-memory root when it is
        /// at hand and loaded from persistence otherwise. Null when the root has no such
        /// parameter.
        /// </summary>
        public async Task<ParameterDefinitionWithValue> GetRootPersistedParameterAsync(string name)
        {
            var root = await GetRootProcessInstanceWithParameterAsync(name).ConfigureAwait(false);
            return await root.GetParameterAsync(name).ConfigureAwait(false);
        }

        /// <summary>
        /// Sets a persisted parameter of the root process and saves it at once, so that the root
        /// and its other subprocesses see the value.
        /// </summary>
        public async Task SetRootPersistenceParameterAsync<T>(string name, T value)
        {
            var root = await GetRootProcessInstanceWithParameterAsync(name).ConfigureAwait(false);
            await root.SetParameterAsync(name, value, ParameterPurpose.Persistence).ConfigureAwait(false);
            await RuntimeOwner.PersistenceProvider.SavePersistenceParameterAsync(root, GetParameterNameWithoutPath(name))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Clears a persisted parameter of the root process and saves the change at once.
        /// </summary>
        public async Task RemoveRootPersistenceParameterAsync(string name)
        {
            var root = await GetRootProcessInstanceWithParameterAsync(name).ConfigureAwait(false);
            root.RemoveParameter(name);
            await RuntimeOwner.PersistenceProvider.SavePersistenceParameterAsync(root, GetParameterNameWithoutPath(name))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// The root itself, its in-memory instance from the parent chain, or a root loaded from
        /// persistence. The named parameter is loaded from persistence when the root does not hold
        /// it yet.
        /// </summary>
        private async Task<ProcessInstance> GetRootProcessInstanceWithParameterAsync(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Can't be null or empty", nameof(name));
            }

            var root = RootProcessId == ProcessId
                ? this
                : ParentProcesses?.FirstOrDefault(p => p.ProcessId == RootProcessId);

            root ??= await RuntimeOwner.Builder.GetProcessInstanceAsync(RootProcessId).ConfigureAwait(false);

            var parameterName = GetParameterNameWithoutPath(name);
            if (!root.ProcessParameters.Any(p => p.Name.Equals(parameterName, StringComparison.Ordinal)))
            {
                await RuntimeOwner.PersistenceProvider.FillPersistedProcessParameterAsync(root, parameterName)
                    .ConfigureAwait(false);
            }

            return root;
        }

        private static string GetParameterNameWithoutPath(string name)
        {
            return name.Split(new[] {'.'}, 2)[0];
        }

        #endregion

        #region Errors and break requests

        /// <summary>
        /// The pending request to stop the chain of transitions; never null.
        /// </summary>
        public BreakRequestToken BreakRequestToken { get; private set; } = BreakRequestToken.Empty;

        public void ClearBreakRequestToken()
        {
            BreakRequestToken = BreakRequestToken.Empty;
        }

        /// <summary>
        /// Records the exception in persisted parameters (message, type and full text) and saves
        /// them at once. A failing save is logged and does not hide the original error.
        /// </summary>
        public async Task SetLastErrorParametersAsync(Exception exception)
        {
            if (exception == null)
            {
                throw new ArgumentNullException(nameof(exception));
            }

            await SetParameterAsync(LastErrorMessageParameterName, exception.Message, ParameterPurpose.Persistence)
                .ConfigureAwait(false);
            await SetParameterAsync(LastErrorTypeParameterName, exception.GetType().FullName, ParameterPurpose.Persistence)
                .ConfigureAwait(false);
            await SetParameterAsync(LastErrorDetailsParameterName, exception.ToString(), ParameterPurpose.Persistence)
                .ConfigureAwait(false);

            try
            {
                var persistenceProvider = RuntimeOwner.PersistenceProvider;
                await persistenceProvider.SavePersistenceParameterAsync(this, LastErrorMessageParameterName).ConfigureAwait(false);
                await persistenceProvider.SavePersistenceParameterAsync(this, LastErrorTypeParameterName).ConfigureAwait(false);
                await persistenceProvider.SavePersistenceParameterAsync(this, LastErrorDetailsParameterName).ConfigureAwait(false);
            }
            catch (Exception saveException)
            {
                RuntimeOwner.LogExceptionIfLoggerExists(saveException, "Error while saving the last error parameters",
                    new Dictionary<string, string> {{"ProcessId", ProcessId.ToString("D")}});
            }
        }

        /// <summary>
        /// Error when the process can still be moved on from its current activity by a command or
        /// by a registered timer other than the one that has just fired; Terminated otherwise, and
        /// also when the current activity is unknown.
        /// </summary>
        public async Task<ProcessStatus> DetermineTerminatedOrErrorStatusToSetAsync()
        {
            ActivityDefinition currentActivity;
            try
            {
                currentActivity = CurrentActivity;
            }
            catch (ActivityNotFoundException)
            {
                return ProcessStatus.Terminated;
            }

            if (ProcessScheme.GetCommandTransitions(currentActivity, ForkTransitionSearchType.NotFork).Any())
            {
                return ProcessStatus.Error;
            }

            var timerNames = ProcessScheme.GetTimerTransitionForActivity(currentActivity, ForkTransitionSearchType.NotFork)
                .Select(t => t.Trigger?.Timer?.Name)
                .Where(n => !string.IsNullOrEmpty(n) && n != ExecutedTimer)
                .ToList();

            if (!timerNames.Any())
            {
                return ProcessStatus.Terminated;
            }

            var registeredTimers = await RuntimeOwner.PersistenceProvider.GetTimersForProcessAsync(ProcessId).ConfigureAwait(false);
            return registeredTimers.Any(t => timerNames.Contains(t.Name)) ? ProcessStatus.Error : ProcessStatus.Terminated;
        }

        #endregion

        #region Assignments

        private AssignmentManager _assignmentManager;

        /// <summary>
        /// Creates, changes and deletes the assignments of this process.
        /// </summary>
        [Obsolete(AssignmentPluginDeprecationMessages.HostApiMessage)]
        public AssignmentManager AssignmentManager => _assignmentManager ??= new AssignmentManager(this);

        #endregion

        #region System parameters

        private ParameterDefinitionWithValue FindSystemParameter(ParameterDefinition definition)
        {
            return _processParameters.FirstOrDefault(p => p.Name.Equals(definition.Name, StringComparison.Ordinal));
        }

        private string GetSystemParameterString(ParameterDefinition definition)
        {
            return FindSystemParameter(definition)?.Value?.ToString();
        }

        /// <summary>
        /// The parameter is replaced, not changed in place, so a clone taken earlier keeps the
        /// old value.
        /// </summary>
        private void SetSystemParameter(ParameterDefinition definition, object value)
        {
            _processParameters.AddParameter(ParameterDefinition.Create(definition, value));
        }

        #endregion
    }
}
