using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RenvoVio.Workflow.Core.CodeActions;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime.Shutdown;
using RenvoVio.Workflow.Core.Subprocess;
using RenvoVio.Workflow.Core.Utils;

namespace RenvoVio.Workflow.Core.Runtime
{
    public sealed partial class WorkflowRuntime
    {
        #region Available commands

        /// <summary>
        /// Commands the identity may execute now in the process and its subprocesses. The scheme is
        /// updated first when Settings.IsAutoUpdateSchemeBeforeGetAvailableCommands is set.
        /// </summary>
        public async Task<IEnumerable<WorkflowCommand>> GetAvailableCommandsAsync(Guid processId, string identityId,
            CancellationToken token = default)
        {
            return await GetAvailableCommandsAsync(processId, new[] { identityId }, null, identityId, null, false, token)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Commands any of the identities may execute now in the process and its subprocesses. A
        /// command lists the identities allowed to execute it, mainIdentityId first. A null filter
        /// returns every command; conditionCheck also drops the transitions whose conditions do not
        /// hold now.
        /// </summary>
        public async Task<IEnumerable<WorkflowCommand>> GetAvailableCommandsAsync(Guid processId, IEnumerable<string> identityIds,
            string commandNameFilter = null, string mainIdentityId = null, CultureInfo culture = null, bool conditionCheck = false,
            CancellationToken token = default)
        {
            if (Settings.IsAutoUpdateSchemeBeforeGetAvailableCommands)
            {
                await UpdateSchemeIfObsoleteAsync(processId).ConfigureAwait(false);
            }

            var processInstance = await Builder.GetProcessInstanceAsync(processId).ConfigureAwait(false);
            await PersistenceProvider.FillProcessParametersAsync(processInstance).ConfigureAwait(false);

            return await GetAvailableCommandsAsync(processInstance, identityIds, commandNameFilter, mainIdentityId, culture, conditionCheck, token)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// As the overload taking a process id, for an instance whose parameters are already filled;
        /// the instance is used as it is and the scheme is not updated.
        /// </summary>
        public async Task<IEnumerable<WorkflowCommand>> GetAvailableCommandsAsync(ProcessInstance processInstance, IEnumerable<string> identityIds,
            string commandNameFilter = null, string mainIdentityId = null, CultureInfo culture = null, bool conditionCheck = false,
            CancellationToken token = default)
        {
            if (processInstance == null)
                throw new ArgumentNullException(nameof(processInstance));

            var processInstancesTree = await GetProcessInstancesTreeAsync(processInstance, token).ConfigureAwait(false);

            return await GetCommandsAsync(processInstance, identityIds, commandNameFilter, mainIdentityId, processInstancesTree, culture, token,
                conditionCheck).ConfigureAwait(false);
        }

        /// <summary>
        /// Blocks on GetAvailableCommandsAsync; failures come back wrapped in AggregateException.
        /// </summary>
        public IEnumerable<WorkflowCommand> GetAvailableCommands(Guid processId, string identityId)
        {
            return GetAvailableCommandsAsync(processId, identityId).Result;
        }

        public IEnumerable<WorkflowCommand> GetAvailableCommands(Guid processId, IEnumerable<string> identityIds, string commandNameFilter = null,
            string mainIdentityId = null, CultureInfo culture = null, bool conditionCheck = false)
        {
            return GetAvailableCommandsAsync(processId, identityIds, commandNameFilter, mainIdentityId, culture, conditionCheck).Result;
        }

        /// <summary>
        /// Commands of the command transitions leaving the current activity of the instance and of
        /// each of its subprocesses in the tree (null: the tree is loaded). A transition counts when
        /// it has no restrictions or one of the identities passes them; a fork start is left out
        /// while its subprocess runs. Commands of one process with the same name are merged.
        /// </summary>
        public async Task<IEnumerable<WorkflowCommand>> GetCommandsAsync(ProcessInstance processInstance, IEnumerable<string> identityIds,
            string commandNameFilter, string mainIdentityId, ProcessInstancesTree processInstancesTree, CultureInfo culture = null,
            CancellationToken token = default, bool conditionCheck = false)
        {
            if (processInstance == null)
                throw new ArgumentNullException(nameof(processInstance));

            var identities = OrderIdentities(identityIds, mainIdentityId);
            processInstancesTree ??= await GetProcessInstancesTreeAsync(processInstance, token).ConfigureAwait(false);

            var result = await GetCommandsForInstanceAsync(processInstance, identities, commandNameFilter, processInstancesTree, culture,
                conditionCheck, false, token).ConfigureAwait(false);

            var node = processInstancesTree?.GetNodeById(processInstance.ProcessId, true);
            if (node == null)
                return result;

            foreach (var subprocessId in node.GetAllChildrenIds())
            {
                ProcessInstance subprocessInstance;
                try
                {
                    subprocessInstance = await Builder.GetProcessInstanceAsync(subprocessId).ConfigureAwait(false);
                    await PersistenceProvider.FillProcessParametersAsync(subprocessInstance).ConfigureAwait(false);
                }
                catch (ProcessNotFoundException)
                {
                    // The subprocess was finished or dropped after the tree was read.
                    continue;
                }

                result.AddRange(await GetCommandsForInstanceAsync(subprocessInstance, identities, commandNameFilter, processInstancesTree, culture,
                    conditionCheck, true, token).ConfigureAwait(false));
            }

            return result;
        }

        /// <summary>
        /// Commands of the initial activity of the scheme, for a process not created yet; their
        /// ProcessId is empty. Restrictions are not checked, so no identities are listed.
        /// </summary>
        public async Task<IEnumerable<WorkflowCommand>> GetInitialCommandsAsync(GetInitialCommandsParams parameters, CancellationToken token = default)
        {
            if (parameters == null)
                throw new ArgumentNullException(nameof(parameters));

            var scheme = await Builder.GetProcessSchemeAsync(parameters.SchemeCode, parameters.TenantId).ConfigureAwait(false);

            return await GetInitialCommandsAsync(scheme, parameters.TenantId, null, parameters.CommandNameFilter, parameters.Culture, token)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Commands of the initial activity of the scheme. With an identity, only the commands it
        /// passes the restrictions of are returned; the rules are checked against a new instance
        /// holding the initial values of the scheme parameters, which is not saved.
        /// </summary>
        public async Task<IEnumerable<WorkflowCommand>> GetInitialCommandsAsync(string schemeCode, string identityId = null, CultureInfo culture = null,
            CancellationToken token = default)
        {
            var scheme = await Builder.GetProcessSchemeAsync(schemeCode).ConfigureAwait(false);

            return await GetInitialCommandsAsync(scheme, null, identityId, null, culture, token).ConfigureAwait(false);
        }

        private async Task<List<WorkflowCommand>> GetInitialCommandsAsync(ProcessDefinition scheme, string tenantId, string identityId,
            string commandNameFilter, CultureInfo culture, CancellationToken token)
        {
            var initialActivity = scheme.InitialActivity ?? throw new InitialActivityNotFoundException();

            var processInstance = ProcessInstance.Create(this, scheme.Id, Guid.Empty, scheme, scheme.IsObsolete, tenantId);
            processInstance.InitPersistenceParametersFromScheme();
            processInstance.CurrentActivityName = initialActivity.Name;
            processInstance.CurrentState = initialActivity.State;
            processInstance.IdentityId = identityId;

            var localizer = GetLocalizer(scheme);
            var commands = new List<WorkflowCommand>();

            foreach (var transition in scheme.GetCommandTransitions(initialActivity, ForkTransitionSearchType.Both))
            {
                var commandName = transition.Trigger.Command.Name;
                if (commandNameFilter != null && commandName != commandNameFilter)
                    continue;

                if (!string.IsNullOrEmpty(identityId) &&
                    !await AuthorizationRuleExecutor.ValidateActorAsync(processInstance, identityId, transition, null, token).ConfigureAwait(false))
                    continue;

                var command = commands.FirstOrDefault(c => c.CommandName == commandName);
                if (command == null)
                {
                    command = CreateWorkflowCommand(processInstance, initialActivity, transition, localizer, culture, false);
                    commands.Add(command);
                }

                if (!string.IsNullOrEmpty(identityId))
                    command.AddIdentity(identityId);
            }

            return commands;
        }

        private async Task<List<WorkflowCommand>> GetCommandsForInstanceAsync(ProcessInstance processInstance, IReadOnlyList<string> identities,
            string commandNameFilter, ProcessInstancesTree processInstancesTree, CultureInfo culture, bool conditionCheck, bool isForSubprocess,
            CancellationToken token)
        {
            var result = new List<WorkflowCommand>();
            var scheme = processInstance.ProcessScheme;

            ActivityDefinition activity;
            try
            {
                // A process that has not run yet has no current activity; it will start in the
                // initial one.
                activity = string.IsNullOrEmpty(processInstance.CurrentActivityName)
                    ? scheme.InitialActivity
                    : processInstance.CurrentActivity;
            }
            catch (ActivityNotFoundException)
            {
                // The current activity is not in the scheme (any more); nothing leaves it.
                return result;
            }

            if (activity == null)
                return result;

            var transitions = scheme.GetCommandTransitions(activity, ForkTransitionSearchType.Both)
                .Where(t => commandNameFilter == null || t.Trigger.Command.Name == commandNameFilter)
                .ToList();

            if (!transitions.Any())
                return result;

            var localizer = GetLocalizer(scheme);
            var node = processInstancesTree?.GetNodeById(processInstance.ProcessId, true);
            // The rule checks are shared by the transitions of this process, so an actor used by
            // several transitions is checked once per identity.
            var calculatedChecks = new Dictionary<Tuple<string, string, string>, bool>();
            var allowedIdentities = new Dictionary<WorkflowCommand, HashSet<string>>();
            SubprocessNameGetterInvoker subprocessNameGetter = null;

            foreach (var transition in transitions)
            {
                // A fork start whose subprocess already runs would start it a second time.
                if (transition.ForkType == TransitionForkType.ForkStart && node != null)
                {
                    subprocessNameGetter ??= await ExpressionsUtils.GeSubprocessNameGetterInvokerAsync(this, scheme).ConfigureAwait(false);
                    var subprocessName = await subprocessNameGetter.GetSubprocessNameAsync(transition, processInstance).ConfigureAwait(false);
                    if (node.HaveChildWithName(subprocessName))
                        continue;
                }

                var allowed = new List<string>();
                foreach (var identity in identities)
                {
                    if (await AuthorizationRuleExecutor.ValidateActorAsync(processInstance, identity, transition, calculatedChecks, token).ConfigureAwait(false))
                        allowed.Add(identity);
                }

                if (transition.Restrictions.Any() && allowed.Count == 0)
                    continue;

                if (conditionCheck && !await ProcessExecutor.CheckTransitionConditionAsync(transition, processInstance, token).ConfigureAwait(false))
                    continue;

                var commandName = transition.Trigger.Command.Name;
                var command = result.FirstOrDefault(c => c.CommandName == commandName);
                if (command == null)
                {
                    command = CreateWorkflowCommand(processInstance, activity, transition, localizer, culture, isForSubprocess);
                    result.Add(command);
                    allowedIdentities.Add(command, new HashSet<string>(StringComparer.Ordinal));
                }

                allowedIdentities[command].UnionWith(allowed);
            }

            // Identities are added in the order given, so the main identity comes first whichever
            // transition allowed it.
            foreach (var command in result)
            {
                foreach (var identity in identities.Where(allowedIdentities[command].Contains))
                    command.AddIdentity(identity);
            }

            return result;
        }

        /// <summary>
        /// The identities without empty ones and duplicates, mainIdentityId first when it is among
        /// them.
        /// </summary>
        private static List<string> OrderIdentities(IEnumerable<string> identityIds, string mainIdentityId)
        {
            var identities = (identityIds ?? Enumerable.Empty<string>())
                .Where(i => !string.IsNullOrEmpty(i))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            if (!string.IsNullOrEmpty(mainIdentityId) && identities.Remove(mainIdentityId))
                identities.Insert(0, mainIdentityId);

            return identities;
        }

        private static WorkflowCommand CreateWorkflowCommand(ProcessInstance processInstance, ActivityDefinition activity, TransitionDefinition transition,
            Localizer localizer, CultureInfo culture, bool isForSubprocess)
        {
            var commandDefinition = transition.Trigger.Command;

            var command = new WorkflowCommand
            {
                ProcessId = processInstance.ProcessId,
                CommandName = commandDefinition.Name,
                LocalizedName = localizer.GetLocalizedName(commandDefinition.Name, LocalizeType.Command, culture),
                ValidForActivityName = activity.Name,
                ValidForStateName = activity.State,
                IsForSubprocess = isForSubprocess,
                Classifier = transition.Classifier
            };

            foreach (var input in commandDefinition.InputParameters ?? new List<ParameterDefinitionReference>())
            {
                command.Parameters.Add(new CommandParameter
                {
                    ParameterName = input.Name,
                    LocalizedName = localizer.GetLocalizedName(input.Name, LocalizeType.Parameter, culture),
                    TypeName = input.Parameter?.Type == null ? null : ParsedType.GetFriendlyName(input.Parameter.Type),
                    IsRequired = input.IsRequired,
                    IsPersistent = input.Parameter?.Purpose == ParameterPurpose.Persistence,
                    DefaultValue = GetDefaultValue(input)
                });
            }

            return command;
        }

        /// <summary>
        /// The default value of the input parameter read as the type of its process parameter;
        /// null when none is set. Text that is not JSON is kept as it is for a string parameter.
        /// </summary>
        private static object GetDefaultValue(ParameterDefinitionReference input)
        {
            if (string.IsNullOrEmpty(input.DefaultValue) || input.Parameter?.Type == null)
                return input.DefaultValue;

            try
            {
                return ParametersSerializer.Deserialize(input.DefaultValue, input.Parameter.Type);
            }
            catch (JsonException) when (input.Parameter.Type == typeof(string))
            {
                return input.DefaultValue;
            }
        }

        #endregion

        #region Command execution

        /// <summary>
        /// Executes the command in its process: locks the process (Running), loads its parameters
        /// and runs the transitions of the command from the current activity. With
        /// checkRestrictions, only transitions whose restrictions the impersonated identity (or,
        /// without one, the identity) passes are run. A command the process cannot execute now
        /// comes back with WasExecuted false and a Message.
        /// </summary>
        public async Task<CommandExecutionResult> ExecuteCommandAsync(WorkflowCommand command, string identityId, string impersonatedIdentityId = null,
            CancellationToken token = default, bool checkRestrictions = false)
        {
            if (command == null)
                throw new ArgumentNullException(nameof(command));

            using var shutdownWatcher = new ShutdownWatcher(ShutdownManager);

            var processInstance = await Builder.GetProcessInstanceAsync(command.ProcessId).ConfigureAwait(false);

            // Throws ImpossibleToSetStatusException while another execution runs the process.
            await SetProcessNewStatusAsync(processInstance, ProcessStatus.Running).ConfigureAwait(false);

            try
            {
                await PersistenceProvider.FillProcessParametersAsync(processInstance).ConfigureAwait(false);
            }
            catch (Exception)
            {
                await SetProcessNewStatusAsync(processInstance, ProcessStatus.Idled).ConfigureAwait(false);
                throw;
            }

            return await ExecuteCommandInternalAsync(command, processInstance, identityId, impersonatedIdentityId, token, true, checkRestrictions)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Executes the command in a process the caller has already set Running and filled. The
        /// execution waits for a licence thread slot and leaves the process Idled, Finalized,
        /// Error or Terminated. With setStatusForExecution, a command refused or failing before its
        /// transitions run sets the process Idled as well; without it the caller unlocks it.
        /// </summary>
        public async Task<CommandExecutionResult> ExecuteCommandInternalAsync(WorkflowCommand command, ProcessInstance processInstance,
            string identityId, string impersonatedIdentityId, CancellationToken token, bool setStatusForExecution = true,
            bool checkRestrictions = false)
        {
            if (command == null)
                throw new ArgumentNullException(nameof(command));

            if (processInstance == null)
                throw new ArgumentNullException(nameof(processInstance));

            List<TransitionDefinition> transitions;
            try
            {
                var (selected, refusal) = await SelectCommandTransitionsAsync(command, processInstance, identityId, impersonatedIdentityId,
                    checkRestrictions, token).ConfigureAwait(false);

                if (refusal == null)
                    refusal = await SetCommandParametersAsync(command, processInstance, selected[0].Trigger.Command).ConfigureAwait(false);

                if (refusal != null)
                {
                    if (setStatusForExecution)
                        await SetProcessNewStatusAsync(processInstance, ProcessStatus.Idled).ConfigureAwait(false);

                    return new CommandExecutionResult(command.CommandName, false, processInstance, refusal);
                }

                transitions = selected;

                processInstance.CurrentCommand = command.CommandName;
                processInstance.IdentityId = identityId;
                processInstance.ImpersonatedIdentityId = impersonatedIdentityId;
            }
            catch (Exception)
            {
                if (setStatusForExecution)
                    await SetProcessNewStatusAsync(processInstance, ProcessStatus.Idled).ConfigureAwait(false);

                throw;
            }

            bool wasExecuted;
            var executionStarted = false;
            try
            {
                wasExecuted = await ExecuteWithLicenseSemaphoreAsync(() =>
                {
                    executionStarted = true;
                    return ProcessExecutor.ExecuteTriggeredTransitionsAsync(processInstance, transitions, TriggerType.Command, token);
                }, token).ConfigureAwait(false);
            }
            catch (Exception) when (!executionStarted)
            {
                // No licence slot got free in time (or the wait was cancelled), so nothing ran; once
                // the execution has started it sets the status itself.
                if (setStatusForExecution)
                    await SetProcessNewStatusAsync(processInstance, ProcessStatus.Idled).ConfigureAwait(false);

                throw;
            }

            return new CommandExecutionResult(command.CommandName, wasExecuted, processInstance);
        }

        /// <summary>
        /// The command transitions (forks included) that leave the current activity of the process
        /// with the command, or the reason why the command cannot be executed now.
        /// </summary>
        private async Task<(List<TransitionDefinition> Transitions, string Refusal)> SelectCommandTransitionsAsync(WorkflowCommand command,
            ProcessInstance processInstance, string identityId, string impersonatedIdentityId, bool checkRestrictions, CancellationToken token)
        {
            var currentActivityName = processInstance.CurrentActivityName;

            // A command read for another activity is stale: the process has moved on since.
            if (!string.IsNullOrEmpty(command.ValidForActivityName) && !string.IsNullOrEmpty(currentActivityName) &&
                !string.Equals(command.ValidForActivityName, currentActivityName, StringComparison.Ordinal))
            {
                return (null, $"The command '{command.CommandName}' is valid for the activity '{command.ValidForActivityName}', " +
                              $"but the process {processInstance.ProcessId} is in the activity '{currentActivityName}'.");
            }

            var activity = string.IsNullOrEmpty(currentActivityName)
                ? processInstance.ProcessScheme.InitialActivity
                : processInstance.CurrentActivity;

            var transitions = processInstance.ProcessScheme
                .GetCommandTransitionForActivity(activity, command.CommandName, ForkTransitionSearchType.Both)
                .ToList();

            if (!transitions.Any())
            {
                return (null, $"The command '{command.CommandName}' cannot be executed from the activity '{activity?.Name}' " +
                              $"of the process {processInstance.ProcessId}.");
            }

            if (checkRestrictions)
            {
                var actingIdentityId = string.IsNullOrEmpty(impersonatedIdentityId) ? identityId : impersonatedIdentityId;
                var calculatedChecks = new Dictionary<Tuple<string, string, string>, bool>();
                var allowed = new List<TransitionDefinition>();

                foreach (var transition in transitions)
                {
                    // An empty identity passes only transitions without restrictions.
                    var isAllowed = !transition.Restrictions.Any() ||
                                    !string.IsNullOrEmpty(actingIdentityId) &&
                                    await AuthorizationRuleExecutor.ValidateActorAsync(processInstance, actingIdentityId, transition, calculatedChecks, token)
                                        .ConfigureAwait(false);
                    if (isAllowed)
                        allowed.Add(transition);
                }

                if (!allowed.Any())
                {
                    return (null, $"The identity '{actingIdentityId}' is not allowed to execute the command '{command.CommandName}' " +
                                  $"in the process {processInstance.ProcessId}.");
                }

                transitions = allowed;
            }

            return (transitions, null);
        }

        /// <summary>
        /// Writes the command's parameter values to the process. An input parameter of the command
        /// goes to its process parameter, taking the default value when none is given; a required
        /// one without a value refuses the command (the reason is returned). Other names are set as
        /// process parameters, persistent or for this execution only as the parameter says.
        /// </summary>
        private static async Task<string> SetCommandParametersAsync(WorkflowCommand command, ProcessInstance processInstance,
            CommandDefinition commandDefinition)
        {
            var given = command.Parameters ?? new List<CommandParameter>();
            var inputs = commandDefinition?.InputParameters ?? new List<ParameterDefinitionReference>();

            foreach (var input in inputs.Where(i => i.Parameter != null))
            {
                var value = given.FirstOrDefault(p => string.Equals(p.ParameterName, input.Name, StringComparison.Ordinal))?.Value
                            ?? GetDefaultValue(input);

                if (value == null)
                {
                    if (input.IsRequired)
                        return $"The required parameter '{input.Name}' of the command '{command.CommandName}' has no value.";

                    continue;
                }

                var purpose = input.Parameter.Purpose == ParameterPurpose.Persistence ? ParameterPurpose.Persistence : ParameterPurpose.Temporary;
                await processInstance.SetParameterAsync(input.Parameter.Name, value, purpose).ConfigureAwait(false);
            }

            foreach (var parameter in given)
            {
                if (string.IsNullOrEmpty(parameter.ParameterName) ||
                    inputs.Any(i => string.Equals(i.Name, parameter.ParameterName, StringComparison.Ordinal)))
                    continue;

                var purpose = parameter.IsPersistent ? ParameterPurpose.Persistence : ParameterPurpose.Temporary;
                await processInstance.SetParameterAsync(parameter.ParameterName, parameter.Value ?? parameter.DefaultValue, purpose).ConfigureAwait(false);
            }

            return null;
        }

        #endregion

        #region Actors

        /// <summary>
        /// True when the identity passes the rule of the scheme's actor with the given name; false
        /// when the scheme has no such actor. Blocks on the rule check.
        /// </summary>
        public bool CheckIdentityByActor(ProcessInstance processInstance, string identityId, string actorName)
        {
            if (processInstance == null)
                throw new ArgumentNullException(nameof(processInstance));

            ActorDefinition actor;
            try
            {
                actor = processInstance.ProcessScheme.FindActor(actorName);
            }
            catch (ActorNotFoundException)
            {
                return false;
            }

            return AuthorizationRuleExecutor.CheckActorIdentityAsync(processInstance, identityId, actor, CancellationToken.None).Result;
        }

        #endregion

        #region Localization

        /// <summary>
        /// The state name translated by the runtime's localization provider or the process's
        /// scheme for the culture (null: the current culture); the name itself when there is no
        /// translation.
        /// </summary>
        public async Task<string> GetLocalizedStateNameAsync(Guid processId, string stateName, CultureInfo culture = null)
        {
            if (string.IsNullOrEmpty(stateName))
                return stateName;

            var scheme = await GetProcessSchemeForLocalizationAsync(processId).ConfigureAwait(false);
            return GetLocalizer(scheme).GetLocalizedName(stateName, LocalizeType.State, culture);
        }

        /// <summary>
        /// Blocks on GetLocalizedStateNameAsync.
        /// </summary>
        public string GetLocalizedStateName(Guid processId, string stateName, CultureInfo culture = null)
        {
            return GetLocalizedStateNameAsync(processId, stateName, culture).Result;
        }

        public async Task<string> GetLocalizedCommandNameAsync(Guid processId, string commandName, CultureInfo culture = null)
        {
            if (string.IsNullOrEmpty(commandName))
                return commandName;

            var scheme = await GetProcessSchemeForLocalizationAsync(processId).ConfigureAwait(false);
            return GetLocalizer(scheme).GetLocalizedName(commandName, LocalizeType.Command, culture);
        }

        private async Task<ProcessDefinition> GetProcessSchemeForLocalizationAsync(Guid processId)
        {
            var processInstance = await Builder.GetProcessInstanceAsync(processId).ConfigureAwait(false);
            return processInstance.ProcessScheme;
        }

        /// <summary>
        /// The runtime's localization provider is asked before the scheme's own translations.
        /// </summary>
        private Localizer GetLocalizer(ProcessDefinition scheme)
        {
            var sources = new List<ILocalizationProvider>();

            if (ExternalLocalization != null)
                sources.Add(ExternalLocalization);

            if (scheme?.Localization != null)
                sources.Add(scheme.Localization);

            return new Localizer(sources.ToArray());
        }

        #endregion
    }
}
