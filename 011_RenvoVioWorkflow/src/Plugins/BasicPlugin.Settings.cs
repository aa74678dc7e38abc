/*
 * Holds the configuration side of the basic workflow plugin. Predefined actors are stored per
 * scheme code, or under "*" for all schemes, and GetActors reads them back by merging both lists.
 * Setting UsersInRoleAsync adds or removes the role-based rule, action and condition handlers as a
 * group. Settings are kept as strings in PluginSettings: InitialSettings writes the defaults and
 * typed properties parse them on each read. The rest are the status-change handler that pushes the
 * current state to UpdateDocumentStateAsync, and async conditions that compare process parameters,
 * look for available approvers and check process or subprocess completion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.ActivityConstructorGenerators;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Design;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Plugins.BasicsPlugin.ActorProviders;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Subprocess;
using RenvoVio.Workflow.Core.Validate;
using RenvoVio.Workflow.Plugins.ApproversProvider;
using RenvoVio.Workflow.Plugins.BasicsPlugin;
using RenvoVio.Workflow.Plugins.BasicsPlugin.Actions;
using RenvoVio.Workflow.Plugins.BasicsPlugin.Conditions;
using RenvoVio.Workflow.Plugins.BasicsPlugin.Rules;
using RenvoVio.Workflow.Plugins.CustomWorkflowProviders;
using ActivityDefinition = RenvoVio.Workflow.Core.Model.ActivityDefinition;
using ParametersBasicPlugin = RenvoVio.Workflow.Plugins.BasicsPlugin.ParametersBasicPlugin;
using ProcessDefinition = RenvoVio.Workflow.Core.Model.ProcessDefinition;
using TransitionClassifier = RenvoVio.Workflow.Core.Model.TransitionClassifier;


namespace RenvoVio.Workflow.Plugins
{
    /// <summary>
    /// The class provides built-in conditions, rules and actions, including asynchronous ones.
    /// </summary>
    public partial class BasicPlugin : WorkflowPluginWithRuleProvider<ActionsBasicPlugin, ActionsAsyncBasicPlugin, ConditionsBasicPlugin, ConditionsAsyncBasicPlugin, RulesBasicPlugin, RulesAsyncBasicPlugin>
    {
        #region Конструкторы, инициализаторы

        #region With Atribute
        /// <summary>
        /// The method allows to add predefined actors for a process.
        /// Request rule "Actor" and "Predefined" with parameter "*"
        /// </summary>
        /// <param name="actor">actor</param>
        /// <param name="schemes">Scheme codes
        /// If null or empty add for all schemes</param>
        public void WithActor(string actor, List<string> schemes = null)
        {
            // Wraps the single actor in a one-element list so all registration goes through
            // WithActors.
            WithActors(new List<string>() {actor}, schemes);
        }

        /// <summary>
        /// The method allows to add predefined actors for a process.
        /// Request rule "Actor" and "Predefined" with parameter "*"
        /// </summary>
        /// <param name="actors">actors</param>
        /// <param name="schemes">Scheme codes
        /// If null or empty add for all schemes</param>
        public void WithActors(List<string> actors, List<string> schemes = null)
        {
            // A null or empty scheme list stores the actors under the "*" key, which GetActors
            // appends for every scheme. For example, WithActor("Manager") makes "Manager"
            // available to all schemes.
            if (schemes == null || !schemes.Any())
            {
                PredefinedActorProvider.AddActors("*", actors);
                return;
            }

            // Every listed scheme code is registered with the same actors list.
            foreach (var schemeCode in schemes)
            {
                PredefinedActorProvider.AddActors(schemeCode, actors);
            }
        }

        #endregion
        #region Initialize

        /// <summary>
        /// Get parameter "Approvers" from process
        /// </summary>
        /// <param name="processInstance">process instance</param>
        /// <param name="name">prameter name</param>
        /// <returns>Approvers</returns>
        public static Approvers GetApprovers(ProcessInstance processInstance, string name)
        {
            // The parameter key comes from the Approvers enum member through HelperEnum.GetName,
            // the same key RuleGetApprovers uses.
            return processInstance.GetParameter<Approvers>(HelperEnum.GetName(ParametersBasicPlugin.Approvers));
        }

        /// <summary>
        /// Provider who returns user ID in role
        /// </summary>
        public UsersInRoleAsyncDelegate UsersInRoleAsync
        {
            get { return _usersInRoleAsync; }
            set
            {
                // A null provider removes all four role-based handlers, so role rules and
                // conditions stop resolving. A non-null provider registers them with indexer
                // assignment, which overwrites instead of adding, so assigning a provider twice is
                // allowed. Both the check and the get-identities rule registries point CheckRole
                // at the same CheckRoleCheckAsync method.
                if (value == null)
                {
                    RulesCheckAsync.Remove(RulesAsyncBasicPlugin.CheckRole);
                    RulesGetIdentitiesAsync.Remove(RulesAsyncBasicPlugin.CheckRole);
                    ActionsAsync.Remove(ActionsAsyncBasicPlugin.FillApproversRoles);
                    ConditionsAsync.Remove(ConditionsAsyncBasicPlugin.IsApprovedByRoles);
                }
                else
                {
                    RulesCheckAsync[RulesAsyncBasicPlugin.CheckRole] = CheckRoleCheckAsync;
                    RulesGetIdentitiesAsync[RulesAsyncBasicPlugin.CheckRole] = CheckRoleCheckAsync;
                    ActionsAsync[ActionsAsyncBasicPlugin.FillApproversRoles] = ActionFillApproversRolesAsync;
                    ConditionsAsync[ConditionsAsyncBasicPlugin.IsApprovedByRoles] = ConditionIsApprovedByRolesAsync;
                }

                // The backing field is assigned only after the registries have been updated.
                _usersInRoleAsync = value;
            }
        }

        /// <summary>
        /// The method allows to set additional rule exceptions
        /// </summary>
        protected virtual void InitialExclude()
        {
            // Registers an ExcludeRule for the async Predefined rule whose predicate is a constant
            // true.
            RulesAsyncExcludeRule.Add(RulesAsyncBasicPlugin.Predefined, new ExcludeRule(() => true));
        }

        /// <summary>
        /// The method allows to change the value that will be transferred to settings if this plugin is added automatically
        /// </summary>
        protected virtual void InitialSettings()
        {
            // Defaults are stored as text: the port as "25", and the booleans in the form
            // ToLowerCaseString produces, which is the form the bool getters below compare
            // against.
            SetSettingDefaultValue(ParametersBasicPlugin.MailServerPort, 25.ToString());
            SetSettingDefaultValue(ParametersBasicPlugin.MailServerSsl, true.ToLowerCaseString());
            SetSettingDefaultValue(ParametersBasicPlugin.DontCompileExpressions, false.ToLowerCaseString());
        }

        /// <summary>
        /// Constructor of the class BasicPlugin with the setting in the form of a Dictionary
        /// </summary>
        /// <param name="pluginSettings"> Setting in the form of a Dictionary </param>
        public BasicPlugin(Dictionary<string, string> pluginSettings) : this()
        {
            // Runs after the parameterless constructor. Indexer assignment replaces any value
            // already stored under a key with the caller's value.
            foreach (var pair in pluginSettings)
            {
                PluginSettings[pair.Key] = pair.Value;
            }
        }

        #endregion

        #region Get-Set Setting
        /// <summary>
        /// IP address or name of the mail server
        /// </summary>
        public string Setting_Mailserver
        {
            // Reads through the SettingValue extension, unlike the port and bool getters, which
            // index PluginSettings directly.
            get => this.SettingValue(ParametersBasicPlugin.MailServer);
            set => SetSettingNewValue(ParametersBasicPlugin.MailServer, value);
        }

        /// <summary>
        /// Port of the mail server 
        /// </summary>
        public int Setting_MailserverPort
        {
            // Parsed on every read, so int.Parse throws FormatException if the stored text is not
            // an integer.
            get => int.Parse(PluginSettings[ParametersBasicPlugin.MailServerPort.Name()]);
            set => SetSettingNewValue(ParametersBasicPlugin.MailServerPort, value.ToString());
        }

        /// <summary>
        /// From of the mail server 
        /// </summary>
        public string Setting_MailserverFrom
        {
            get => this.SettingValue(ParametersBasicPlugin.MailServerFrom);
            set => SetSettingNewValue(ParametersBasicPlugin.MailServerFrom, value);
        }

        /// <summary>
        /// Login for the mail server
        /// </summary>
        public string Setting_MailserverLogin
        {
            get => this.SettingValue(ParametersBasicPlugin.MailServerLogin);
            set => SetSettingNewValue(ParametersBasicPlugin.MailServerLogin, value);
        }

        /// <summary>
        /// Password for the mail server
        /// </summary>
        public string Setting_MailserverPassword
        {
            get => this.SettingValue(ParametersBasicPlugin.MailServerPass);
            set => SetSettingNewValue(ParametersBasicPlugin.MailServerPass, value);
        }

        /// <summary>
        /// If true SSL should be used
        /// </summary>
        public bool Setting_MailserverSsl
        {
            // True only when the stored text exactly equals the text true.ToLowerCaseString()
            // returns, which is what the setter writes. Any other text reads as false.
            get => PluginSettings[ParametersBasicPlugin.MailServerSsl.Name()] == true.ToLowerCaseString();
            set => SetSettingNewValue(ParametersBasicPlugin.MailServerSsl, value.ToLowerCaseString());
        }

        /// <summary>
        /// If true statically typed expressions (compilation) should be used
        /// </summary>
        [Obsolete]
        public bool Setting_DontCompileExpressions
        {
            // Uses the same exact-text comparison as Setting_MailserverSsl.
            get => PluginSettings[ParametersBasicPlugin.DontCompileExpressions.Name()] == true.ToLowerCaseString();
            set => SetSettingNewValue(ParametersBasicPlugin.DontCompileExpressions, value.ToLowerCaseString());
        }
        #endregion

        #region Others
        /// <summary>
        /// Actors for the given scheme come first, followed by the "*" actors. A null or empty
        /// scheme code returns only the "*" actors. Duplicates across the two lists are kept.
        /// </summary>
        internal List<string> GetActors(string schemeCode)
        {
            var actors = new List<string>();

            if (!string.IsNullOrEmpty(schemeCode))
            {
                actors.AddRange(PredefinedActorProvider.GetActors(schemeCode));
            }

            actors.AddRange(PredefinedActorProvider.GetActors("*"));

            return actors;
        }

        /// <summary>
        /// Execute "Predefined" request rule for approval
        /// </summary>
        protected virtual async Task<IEnumerable<string>> RuleGetApprovers(ProcessInstance processInstance)
        {
            // A missing Approvers parameter yields an empty list instead of null, so callers can
            // enumerate the result without a null check.
            var name = HelperEnum.GetName(ParametersBasicPlugin.Approvers);

            if (!processInstance.IsParameterExisting(name))
            {
                return new List<string>();
            }

            var approvers = await processInstance.GetParameterAsync<Approvers>(name).ConfigureAwait(false);
            return approvers.GetAvailiableApprovers();
        }

        /// <summary>
        /// Returns identity ID by actor ID
        /// </summary>
        public GetApproverIdentityId GetApproverIdentityId { get; set; }

        /// <summary>
        /// The base implementation returns null, meaning no suggestions. Overrides supply real
        /// lists.
        /// </summary>
        public virtual List<string> GetAutocompleteSuggestions(SuggestionCategory category, string value, string schemeCode)
        {
            return null;
        }

        /// <summary>
        /// Reacts only to Idled and Finalized, only when UpdateDocumentStateAsync is set, and only
        /// for root processes.
        /// </summary>
        protected virtual async Task OnProcessStatusChangedAsync(object handler, ProcessStatusChangedEventArgs e, CancellationToken token)
        {
            if (e.NewStatus != ProcessStatus.Idled && e.NewStatus != ProcessStatus.Finalized)
                return;

            if (UpdateDocumentStateAsync == null)
                return;

            if (e.IsSubprocess)
                return;

            // An empty _schemes set means every scheme is handled. Otherwise only listed scheme
            // codes pass.
            if (_schemes.Any() && !_schemes.Contains(e.SchemeCode))
                return;

            var currentState = e.ProcessInstance.CurrentState;
            // The localized state name is resolved through the runtime before the callback is
            // invoked with both the raw and localized names.
            var localizedState = await _runtime.GetLocalizedStateNameAsync(e.ProcessId, currentState).ConfigureAwait(false);
            await UpdateDocumentStateAsync(e.ProcessInstance, currentState, localizedState).ConfigureAwait(false);
        }
        #endregion
        #endregion

        #region Activity
        public override List<ActivityBase> GetCustomActivities()
        {
            var customActivities = new List<ActivityBase>();

            // A disabled plugin contributes no activities at all, not even those from the base
            // class.
            if (Disabled)
                return customActivities;

            customActivities.AddRange(base.GetCustomActivities());

            return customActivities;
        }
        #endregion

        #region Conditions
        /// <summary>
        /// Empty hook for synchronous conditions. Overrides can register their own here.
        /// </summary>
        protected virtual void InitialConditions()
        {
        }

        protected virtual void InitialConditionsAsync()
        {
            // Registers with Add, unlike the indexer used by the UsersInRoleAsync setter.
            // IsApprovedByRoles is not added here; it appears only when a role provider is
            // assigned.
            ConditionsAsync.Add(ConditionsAsyncBasicPlugin.CheckAllSubprocessesCompleted, ConditionCheckAllSubprocessesCompletedAsync);
            ConditionsAsync.Add(ConditionsAsyncBasicPlugin.CheckHTTPRequest, ConditionCheckHttpRequestAsync);
            ConditionsAsync.Add(ConditionsAsyncBasicPlugin.IsApprovedByUsers, ConditionIsApprovedByUsersAsync);
            ConditionsAsync.Add(ConditionsAsyncBasicPlugin.IsProcessFinish, ConditionIsProcessFinishAsync);
            ConditionsAsync.Add(ConditionsAsyncBasicPlugin.IsApproveComplete, ConditionIsApproveCompleteAsync);
            ConditionsAsync.Add(ConditionsAsyncBasicPlugin.CheckParameter, ConditionCheckParameterAsync);
            ConditionsAsync.Add(ConditionsAsyncBasicPlugin.CheckApproversExist, ConditionCheckApproversExistAsync);
        }
        
        /// <returns>True if a process instance parameter value and a passed value correlate with specified comparison method.</returns>
        /// <exception cref="DynamicPredicateException">Thrown when the 'fromRootProcess' parameter value is not compatible with a boolean type.</exception>
        /// <exception cref="ArgumentException">Thrown when the value from parameter doesn't correlate with comparison method.</exception>
        public virtual async Task<bool> ConditionCheckParameterAsync(ProcessInstance processInstance,
            WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            #region Parameters

            // Defaults are an empty name and value, the current process, a "," separator and Equal
            // comparison. bool.Parse throws FormatException if ForRootProcess holds text other
            // than a boolean.
            var name = GetParameterOrDefault(parameters, ParametersBasicPlugin.ParameterName, string.Empty);
            var value = GetParameterOrDefault(parameters, ParametersBasicPlugin.Value, string.Empty);
            var fromRootProcess = bool.Parse(GetParameterOrDefault(parameters, ParametersBasicPlugin.ForRootProcess,
                false.ToLowerCaseString(), false));
            var separator = GetParameterOrDefault(parameters, ParametersBasicPlugin.Separator, ",");
            var compareType = HelperEnum.GetValue<CompareType>(GetParameterOrDefault(parameters,
                ParametersBasicPlugin.CompareType, HelperEnum.Name(CompareType.Equal)), true, true);

            #endregion

            #region Get Value
            // With ForRootProcess set, the parameter is read from the root process's persisted
            // parameters instead of the current instance.
            var parameterDefinitionWithValue = fromRootProcess
                ? await processInstance.GetRootPersistedParameterAsync(name).ConfigureAwait(false)
                : await processInstance.GetParameterAsync(name).ConfigureAwait(false);

            // A missing parameter and a null value both become null here, and the condition then
            // returns false instead of throwing.
            var valueFromParameter = parameterDefinitionWithValue?.GetDynamicValue()?.ToString();
            #endregion

            if (valueFromParameter == null)
            {
                return false;
            }

            return GetCompareResult(compareType, valueFromParameter, value, separator);
        }

        /// <summary>
        /// The string cases use string.Contains, StartsWith and EndsWith with no comparison
        /// argument. For example, "abcab" with value "ab" satisfies StartAndEndWith.
        /// NotStartAndEndWith needs both checks to fail, so "abc" with "ab" is false because it
        /// starts with "ab".
        /// </summary>
        private bool GetCompareResult(CompareType compareType, string valueFromParameter, string value, string separator)
        {
            bool CompareAsDynamic()
            {
                // Both sides are parsed from JSON into dynamic values, so the operator is bound at
                // runtime to whatever types ParseJson returns. Operands that cannot be compared
                // raise an exception at runtime instead of returning false.
                dynamic valDynamic = DynamicParameter.ParseJson(valueFromParameter);
                dynamic valueDynamic = DynamicParameter.ParseJson(value);
                return compareType switch
                {
                    CompareType.Greater => valDynamic > valueDynamic,
                    CompareType.Less => valDynamic < valueDynamic,
                    CompareType.GreaterOrEqual => valDynamic >= valueDynamic,
                    CompareType.LessOrEqual => valDynamic <= valueDynamic,
                    _ => throw new InvalidOperationException()
                };
            }
            
            bool CompareAsList()
            {
                // In and NotIn treat value as a separator-delimited list and test whether the
                // parameter text is one of its items.
                var collection = HelperParser.SplitWithTrim(value, separator);
                return collection.Contains(valueFromParameter);
            }
            
            return compareType switch
            {
                CompareType.Equal => Equals(valueFromParameter, value),
                CompareType.NotEqual => !Equals(valueFromParameter, value),
                CompareType.Contains => valueFromParameter.Contains(value),
                CompareType.StartWith => valueFromParameter.StartsWith(value),
                CompareType.EndWith => valueFromParameter.EndsWith(value),
                CompareType.StartAndEndWith => valueFromParameter.StartsWith(value) && valueFromParameter.EndsWith(value),
                CompareType.NotContains => !valueFromParameter.Contains(value),
                CompareType.NotStartWith => !valueFromParameter.StartsWith(value),
                CompareType.NotEndWith => !valueFromParameter.EndsWith(value),
                CompareType.NotStartAndEndWith => !valueFromParameter.StartsWith(value) && !valueFromParameter.EndsWith(value),
                CompareType.Greater => CompareAsDynamic(),
                CompareType.Less => CompareAsDynamic(),
                CompareType.GreaterOrEqual => CompareAsDynamic(),
                CompareType.LessOrEqual => CompareAsDynamic(),
                CompareType.In => CompareAsList(),
                CompareType.NotIn => !CompareAsList(),
                CompareType.NotCorrect => throw new NotImplementedException(),
                _ => throw new NotImplementedException()
            };
        }

        /// <summary>
        /// Checks whether there is at least one available executor in the process by specified transitions
        /// </summary>
        public virtual async Task<bool> ConditionCheckApproversExistAsync(ProcessInstance processInstance,
            WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            // Reads "TransitionClassifier" through the dictionary indexer, so a missing key throws
            // KeyNotFoundException. The text is split on exactly ", ": "Direct, Reverse" gives two
            // classifiers, while "Direct,Reverse" stays one token.
            List<TransitionClassifier> transitionClassifiers = new List<TransitionClassifier>();

            foreach (var value in parameters["TransitionClassifier"].Split(new[] { ", " },
                         StringSplitOptions.None).ToList())
            {
                transitionClassifiers.Add(HelperEnum.GetValue<TransitionClassifier>(value, true, true));
            }

            // Defaults to starting the search at the current process instance. bool.Parse accepts
            // the "False" that false.ToString() produces.
            var beginningWithRoot = bool.Parse(GetParameterOrDefault(parameters,
                ParametersBasicPlugin.BeginningWithRoot,
                false.ToString(), true));
            // When no ActivityName parameter is given, the search uses the process's current
            // activity.
            var activityName = GetParameterOrDefault(parameters,
                ParametersBasicPlugin.ActivityName);

            var filter = new TreeSearchFilter(processInstance)
            {
                StartFrom = beginningWithRoot ? TreeSearchStart.RootProcessInstance : TreeSearchStart.CurrentProcessInstance,
                Include = TreeSearchInclude.AllDownIncludeStartPoint,
                ActivityName = activityName ?? processInstance.CurrentActivityName
            };

            // The filter covers the start instance and everything below it, so actors from
            // subprocesses also count.
            var actors = await runtime.GetAllActorsForCommandTransitionsAsync(filter, transitionClassifiers, token).ConfigureAwait(false);
            
            return actors.Any();
        }

        /// <summary>
        /// Any mode other than AllSubprocesses also requires the parent process to be complete.
        /// </summary>
        public virtual async Task<bool> ConditionCheckAllSubprocessesCompletedAsync(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            CheckMode mode = HelperEnum.GetValue<CheckMode>(GetParameterOrDefault(parameters, ParametersBasicPlugin.Mode, HelperEnum.Name(CheckMode.AllSubprocesses)), true, true);

            if (mode == CheckMode.AllSubprocesses)
            {
                return await runtime.CheckAllSubprocessesCompletedAsync(processInstance).ConfigureAwait(false);
            }	

            return await runtime.CheckAllSubprocessesAndParentProcessCompletedAsync(processInstance).ConfigureAwait(false);
        }

        public virtual async Task<bool> ConditionIsProcessFinishAsync(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            // The process id falls back to ActionParameter when the ProcessId parameter is absent.
            // An empty result checks the current process. Otherwise new Guid throws
            // FormatException on text that is not a GUID.
            var processIdGuidString = GetParameterOrDefault(parameters, ParametersBasicPlugin.ProcessId, ActionParameter);
            if (string.IsNullOrEmpty(processIdGuidString))
            {
                var status = await runtime.GetProcessStatusAsync(processInstance.ProcessId).ConfigureAwait(false);
                return status == ProcessStatus.Finalized;
            }
            else
            {
                var status = await runtime.GetProcessStatusAsync(new Guid(processIdGuidString)).ConfigureAwait(false);
                return status == ProcessStatus.Finalized;
            }
        }
        #endregion

    }
}
