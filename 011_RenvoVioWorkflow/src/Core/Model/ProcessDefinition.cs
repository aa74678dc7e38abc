using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;
using RenvoVio.Workflow.Core.CodeActions;
using RenvoVio.Workflow.Core.Designer;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Utils;

namespace RenvoVio.Workflow.Core.Model
{
    /// <summary>
    /// In order to save the necessary information about one diagram is used a class. 
    /// On the basis width an instance of class it is possible perform all the actions connected with the process.
    /// </summary>
    public sealed class ProcessDefinition : BaseDefinition
    {
        /// <summary>
        /// Proxy for code actions
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public CodeActionsInvoker CodeActionsInvoker { get; internal set; }
        
        /// <summary>
        /// Proxy for expressions
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public ExpressionsInvoker ExpressionsInvoker { get; internal set; }
        
        /// <summary>
        /// Proxy for subprocesses
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public SubprocessNameGetterInvoker SubprocessNameGetterInvoker { get; internal set; }
        
        /// <summary>
        /// Instance of expression manager which be created for this process definition and will be used for inline ActionExpressions 
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public ExpressionManager ExpressionManager { get; internal set; }
        /// <summary>
        /// List of actors that can be used in process
        /// </summary>
        public List<ActorDefinition> Actors { get; set; }
        
        /// <summary>
        /// List of parameters
        /// </summary>
        public List<ParameterDefinition> Parameters { get; set; }
        
        /// <summary>
        /// List of commands
        /// </summary>
        public List<CommandDefinition> Commands { get; set; }
        
        /// <summary>
        /// List of timers
        /// </summary>
        public List<TimerDefinition> Timers { get; set; }
        
        /// <summary>
        ///List of comments
        /// </summary>
        public List<CommentDefinition> Comments { get; set; }
        
        /// <summary>
        /// List of activities
        /// </summary>
        public List<ActivityDefinition> Activities { get; set; }
        
        /// <summary>
        ///  List of transitions
        /// </summary>
        public List<TransitionDefinition> Transitions { get; set; }      
        
        /// <summary>
        /// List of localization for object names (activity, transition, command etc).Include (name, type, lang, value).
        /// </summary>
        public Localization Localization { get; set; }
        
        /// <summary>
        /// Localizer built over the localization of this process
        /// </summary>
        public Localizer Localizer => new Localizer(new ILocalizationProvider[] { this.Localization });
        
        /// <summary>
        /// List of code actions
        /// </summary>
        public List<CodeActionDefinition> CodeActions { get; set; }
        
        /// <summary>
        /// The using declarations which may be provided by user. Will be added to the initial block of {ClassName}Actions.cs for each action. 
        /// </summary>
        public string CodeActionsCommonUsings { get; set; }
        
        /// <summary>
        /// This property allows defining some additional meta information, for example, for integration with external system.
        /// These values can contain the definition of the expected parameters that are optional in the package,
        /// but the library may pass additional information about these parameters, for example, the title (for user display) - Title,
        /// information about the expected parameter type double - Type, etc
        /// </summary>
        public Dictionary<string, object> AdditionalParams { get; set; }
        
        /// <summary>
        /// Indicates that the process can be included in other processes.
        /// </summary>
        public bool CanBeInlined { get; set; }
        
        /// <summary>
        /// Define that the execution logging will be enabled
        /// </summary>
        public bool LogEnabled { get; set; }
        
        
        /// <summary>
        /// The schemes that were inlined to the current one
        /// </summary>
        public List<string> InlinedSchemes => Activities.Where(a => a.ActivityType == ActivityType.Inline)
            .Select(a => a.SchemeCode).Distinct().ToList();
        
        /// <summary>
        /// Name of the transition, which will be taken as the first when the instance of the process is run
        /// </summary>
        public string StartingTransition { get; set; }
        
        /// <summary>
        /// Tags for categorizing the workflow schemes. Service information. The workflow-server library doesn't use these values for anything.
        /// </summary>
        public List<string> Tags { get; internal set; }

        /// <summary>
        /// Specifies whether at least one transition with the fork contains in the process
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public bool ContainsSubprocesses => Transitions.Any(t => t.IsFork);
        
        /// <summary>
        /// Entry point of the process
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public ActivityDefinition InitialActivity => Activities.FirstOrDefault(a => a.IsInitial);

        /// <summary>
        /// Helper which prepare parameters for serialization
        /// </summary>
        public ParameterDefinition[] ParametersForSerialize
        {
            get
            {
                // Parameters whose names match a default parameter are left out, because those are
                // always present and need not be stored. Returns null if Parameters is null.
                return Parameters?.Where(p => DefaultDefinitions.DefaultParameters.Count(p1 => p1.Name == p.Name) == 0).ToArray();
            }
        }

        /// <summary>
        /// Helper method which prepare persistence parameters
        /// </summary>
        public IEnumerable<ParameterDefinition> PersistenceParameters => Parameters.Where(p => p.Purpose == ParameterPurpose.Persistence);

        /// <summary>
        /// Helper which prepare actors for serialization
        /// </summary>
        public ActorDefinition[] ActorsForSerialize
        {
            get
            {
                // Predefined actors are left out of the stored scheme. Returns null if Actors is
                // null.
                return Actors?.Where(a => !a.IsPredefined).ToArray();
            }
        }

        public string RootSchemeCode { get; set; }
        
        public Guid? RootSchemeId { get; set; }
        
        public bool IsObsolete { get; set; }
        
        public Guid Id { get; set; }
        
        public string TenantId { get; set; }
        
        /// <summary>
        /// Gets a value indicating whether this instance is subprocess scheme.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is subprocess scheme; otherwise, <c>false</c>.
        /// </value>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsSubprocessScheme => RootSchemeId.HasValue && RootSchemeId.Value != Id;

        /// <summary>
        /// List of activities that can be called in the subprocess
        /// </summary>
        public List<string> AllowedActivities { get; set; }
        
        public string CalendarName { get; set; }

        /// <summary>
        /// Serialized defining parameters of this version of the scheme (see DefiningParametersSerializer)
        /// </summary>
        public string DefiningParametersString { get; set; }

        internal static ProcessDefinition Create(string name, bool canBeInlined, List<ActorDefinition> actors, List<ParameterDefinition> parameters, List<CommandDefinition> commands, List<TimerDefinition> timers, List<ActivityDefinition> activities, List<TransitionDefinition> transitions,
            List<Translation> localization, List<CodeActionDefinition> codeActions, DesignerSettings designerSettings, List<string> tags, bool logEnabled = false, string commonUsings = null, List<CommentDefinition> comments = null, string calendarName = null)
        {
            // A null comments argument becomes an empty list, while the other list arguments are
            // stored as given, so they may be null.
            if (comments == null)
                comments = new List<CommentDefinition>();

            return new ProcessDefinition
            {
                CanBeInlined = canBeInlined,
                Comments = comments,
                Activities = activities,
                Actors = actors,
                Commands = commands,
                Timers = timers,
                Name = name,
                Parameters = parameters,
                Transitions = transitions,
                Localization = new Localization(localization),
                CodeActions = codeActions,
                DesignerSettings = designerSettings,
                Tags = tags,
                LogEnabled = logEnabled,
                CodeActionsCommonUsings = commonUsings,
                CalendarName = calendarName
            };
        }

        /// <summary>
        /// ProcessDefinition object constructor
        /// </summary>
        public ProcessDefinition()
        {
            // Every collection starts empty so Find, Get and Serialize can iterate without null
            // checks on a new instance.
            Actors = new List<ActorDefinition>();
            Parameters = new List<ParameterDefinition>();
            Commands = new List<CommandDefinition>();
            Timers = new List<TimerDefinition>();
            Comments = new List<CommentDefinition>();
            Activities = new List<ActivityDefinition>();
            Transitions = new List<TransitionDefinition>();
            Localization = new Localization();
            AdditionalParams = new Dictionary<string, object>();
            CodeActions = new List<CodeActionDefinition>();
            Tags = new List<string>();
        }

        #region Find methods
        /// <summary>
        /// This method used for searching an activity by name.
        /// </summary>
        /// <param name="activityName">Name of searching activity</param>
        /// <exception cref="ActivityNotFoundException">If activity not found</exception>
        /// <returns>Returns an instance of found activity</returns>
        public ActivityDefinition FindActivity(string activityName)
        {
            // SingleOrDefault throws InvalidOperationException if two activities share a name, so
            // names are assumed to be unique. The name comparison is ordinal and case-sensitive.
            var act = Activities.SingleOrDefault(a => a.Name.Equals(activityName, StringComparison.Ordinal));
            if (act != null)
                return act;

            throw new ActivityNotFoundException(activityName, Name);
        }

        /// <summary>
        /// This method used for searching an activity setting a state
        /// </summary>
        /// <param name="stateName">Name of state for searching</param>
        /// <returns>Returns an instance of found activity</returns>
        /// <exception cref="ActivityNotFoundException">If activity not found</exception>
        public ActivityDefinition FindSetStateActivity(string stateName)
        {
            // FirstOrDefault is used here, so when several set-state activities share a state the
            // first one in list order wins. Activities with an empty state are never matched.
            var activity =
                Activities.FirstOrDefault(
                    a =>
                        !string.IsNullOrEmpty(a.State) && a.State.Equals(stateName, StringComparison.Ordinal) &&
                        a.IsForSetState);
            if (activity != null)
                return activity;

            throw new ActivityNotFoundException(stateName, isForSetState: true, schemeCode: Name);
        }

        /// <summary>
        /// This method used for searching commands by name
        /// </summary>
        /// <param name="name">Name for searching</param>
        /// <returns>Returns an instance of found command</returns>
        /// <exception cref="CommandNotFoundException">If command not found</exception>
        public CommandDefinition FindCommand(string name)
        {
            // SingleOrDefault throws if command names are duplicated. The == operator compares
            // strings ordinally.
            var command = Commands.SingleOrDefault(a => a.Name == name);
            if (command != null)
                return command;

            throw new CommandNotFoundException(name, Name);
        }

        /// <summary>
        /// This method used for searching actor by name
        /// </summary>
        /// <param name="name">Name for searching</param>
        /// <returns>Returns an instance of found actor</returns>
        /// <exception cref="ActorNotFoundException">If actor not found</exception>
        public ActorDefinition FindActor(string name)
        {
            // Throws InvalidOperationException rather than ActorNotFoundException when two actors
            // share a name.
            var actor = Actors.SingleOrDefault(a => a.Name == name);
            if (actor != null)
                return actor;

            throw new ActorNotFoundException(name, Name);
        }

        /// <summary>
        /// This method used for searching parameter by name 
        /// </summary>
        /// <param name="name">Name for searching</param>
        /// <returns>Returns an instance of found parameter</returns>
        public ParameterDefinition FindParameterDefinition(string name)
        {
            // Unlike the other Find methods, this returns null when the parameter is missing
            // instead of throwing. It still throws if the name is duplicated.
            var param = Parameters.SingleOrDefault(p => p.Name.Equals(name, StringComparison.Ordinal));

            return param;
        }

        /// <summary>
        /// This method used for searching transition by name 
        /// </summary>
        /// <param name="name">Name for searching</param>
        /// <returns>Returns an instance of found transition</returns>
        /// <exception cref="TransitionNotFoundException">If transition not found</exception>
        public TransitionDefinition FindTransition(string name)
        {
            // Throws TransitionNotFoundException when nothing matches, and
            // InvalidOperationException when more than one transition has the name.
            var trans = Transitions.SingleOrDefault(a => a.Name == name);
            if (trans != null)
                return trans;

            throw new TransitionNotFoundException(name, Name);
        }

        /// <summary>
        /// This method used for searching a transition 
        /// </summary>
        /// <param name="from">Start activity</param>
        /// <param name="to">End activity</param>
        /// <returns>Returns an instance of found transition</returns>
        public List<TransitionDefinition> FindTransitions(ActivityDefinition from, ActivityDefinition to)
        {
            // Unlike the Get queries, this matches From and To by ordinal name, so activities from
            // another instance of the same scheme still match.
            return Transitions.Where(t => t.From.Name.Equals(from.Name, StringComparison.Ordinal) && t.To.Name.Equals(to.Name, StringComparison.Ordinal)).ToList();
        }


        #endregion

        #region Get methods

        /// <summary>
        /// This method used for get all transitions from activity.  
        /// </summary>
        /// <param name="activity">Start activity</param>
        /// <param name="forkTransitionSearch">If type is Fork then it returns transition with fork mode, if NotFork then only usual transition and if Both then both.</param>
        public IEnumerable<TransitionDefinition> GetPossibleTransitionsForActivity(ActivityDefinition activity, ForkTransitionSearchType forkTransitionSearch = ForkTransitionSearchType.NotFork)
        {
            // Outgoing transitions are matched by reference to the activity object, not by name.
            // An activity taken from a clone or from another definition instance therefore matches
            // nothing.
            return Transitions.Where(t => ReferenceEquals(t.From, activity) && ForkFilter(forkTransitionSearch, t));
        }

        /// <summary>
        /// This method used for get a transition from activity which has a command trigger.  
        /// </summary>
        /// <param name="activity">Start activity</param>
        /// <param name="forkTransitionSearch">If type is Fork then it returns transition with fork mode, if NotFork then only usual transition and if Both then both.</param>
        public IEnumerable<TransitionDefinition> GetCommandTransitions(ActivityDefinition activity, ForkTransitionSearchType forkTransitionSearch = ForkTransitionSearchType.NotFork)
        {
            // Only command-triggered transitions are returned. The fork filter defaults to
            // NotFork, so fork transitions are skipped unless the caller asks for them.
            return Transitions.Where(t => ReferenceEquals(t.From, activity) && t.Trigger.Type == TriggerType.Command && ForkFilter(forkTransitionSearch, t));
        }

        /// <summary>
        /// This method used for get an auto transition. 
        /// </summary>
        /// <param name="activity">Start activity</param>
        /// <param name="forkTransitionSearch">If type is Fork then it returns transition with fork mode, if NotFork then only usual transition and if Both then both.</param>
        public IEnumerable<TransitionDefinition> GetAutoTransitionForActivity(ActivityDefinition activity, ForkTransitionSearchType forkTransitionSearch = ForkTransitionSearchType.NotFork)
        {
            // Auto-triggered transitions from the activity are returned. As in the other queries,
            // the match is by reference on From.
            return Transitions.Where(t => ReferenceEquals(t.From, activity) && t.Trigger.Type == TriggerType.Auto && ForkFilter(forkTransitionSearch, t));
        }

        /// <summary>
        /// This method used for get a transition from activity with a selected command  
        /// </summary>
        /// <param name="activity">Start activity</param>
        /// <param name="commandName">Name of command</param>
        /// <param name="forkTransitionSearch">If type is Fork then it returns transition with fork mode, if NotFork then only usual transition and if Both then both.</param>
        public IEnumerable<TransitionDefinition> GetCommandTransitionForActivity(ActivityDefinition activity, string commandName, ForkTransitionSearchType forkTransitionSearch = ForkTransitionSearchType.NotFork)
        {
            // Matches on the trigger's command name as well as the trigger type. An activity with
            // several transitions for the same command yields all of them.
            return
                Transitions.Where(
                    t => ReferenceEquals(t.From, activity) && t.Trigger.Type == TriggerType.Command && t.Trigger.Command.Name == commandName && ForkFilter(forkTransitionSearch, t));
        }

        /// <summary>
        /// This method used for get a timer transition.
        /// </summary>
        /// <param name="activity">Start activity</param>
        /// <param name="forkTransitionSearch">If type is Fork then it returns transition with fork mode, if NotFork then only usual transition and if Both then both.</param>
        public IEnumerable<TransitionDefinition> GetTimerTransitionForActivity(ActivityDefinition activity, ForkTransitionSearchType forkTransitionSearch = ForkTransitionSearchType.NotFork)
        {
            // Timer-triggered transitions from the activity are returned, compared by reference on
            // From.
            return Transitions.Where(t => ReferenceEquals(t.From, activity) && t.Trigger.Type == TriggerType.Timer && ForkFilter(forkTransitionSearch, t));
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Helper which take the list of transition according to fork filter. 
        /// </summary>
        /// <param name="type">Enum which define should we filter</param>
        /// <param name="t">Instance of transition definition for filter</param>
        /// <returns>Returns a list of filtered transitions</returns>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        private static bool ForkFilter(ForkTransitionSearchType type, TransitionDefinition t)
        {
            // Maps the search mode to a predicate on a single transition. An undefined enum value
            // throws instead of silently matching nothing.
            bool res;
            switch (type)
            {
                case ForkTransitionSearchType.Both:
                    res = true;
                    break;
                case ForkTransitionSearchType.Fork:
                    res = t.IsFork;
                    break;
                case ForkTransitionSearchType.NotFork:
                    res = t.IsFork == false;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
            return res;
        }
        #endregion

        #region Localization
        /// <summary>
        /// This method used for get localized a name of state by culture
        /// </summary>
        /// <param name="name">Name of state</param>
        /// <param name="culture">Needed culture</param>
        /// <returns>Returns a localized name of state </returns>
        public string GetLocalizedStateName(string name, CultureInfo culture = null)
        {
            // A new Localizer is built each time Localizer is read, so repeated calls always see
            // the current Localization. A null culture is passed on to the Localizer as is.
            return Localizer[name, LocalizeType.State, culture];
        }

        /// <summary>
        /// This method used for get localized a name of command by culture
        /// </summary>
        /// <param name="name">Name of command</param>
        /// <param name="culture">Needed culture</param>
        /// <returns>Returns a localized name of command </returns>
        public string GetLocalizedCommandName(string name, CultureInfo culture = null)
        {
            return Localizer[name, LocalizeType.Command, culture];
        }

        /// <summary>
        /// This method used for get localized a name of parameter by culture
        /// </summary>
        /// <param name="name">Name of parameter</param>
        /// <param name="culture">Needed culture</param>
        /// <returns>Returns a localized name of parameter </returns>
        public string GetLocalizedParameterName(string name, CultureInfo culture = null)
        {
            return Localizer[name, LocalizeType.Parameter, culture];
        }

        /// <summary>
        /// This method used for get localized a name of action by culture
        /// </summary>
        /// <param name="name">Name of action</param>
        /// <param name="culture">Needed culture</param>
        /// <returns>Returns a localized name of action </returns>
        public string GetLocalizedActionName(string name, CultureInfo culture = null)
        {
            return Localizer[name, LocalizeType.Action, culture];
        }

        /// <summary>
        /// This method used for get localized a name of condition by culture
        /// </summary>
        /// <param name="name">Name of condition</param>
        /// <param name="culture">Needed culture</param>
        /// <returns>Returns a localized name of condition </returns>
        public string GetLocalizedConditionName(string name, CultureInfo culture = null)
        {
            return Localizer[name, LocalizeType.Condition, culture];
        }

        /// <summary>
        /// This method used for get localized a name of scheme by culture
        /// </summary>
        /// <param name="culture">Needed culture</param>
        /// <returns>Returns a localized name of scheme </returns>
        public string GetLocalizedSchemeName(CultureInfo culture = null)
        {
            return Localizer[Name, LocalizeType.Scheme, culture];
        }

        /// <summary>
        /// This method used for get localized a value of comment by culture
        /// </summary>
        /// <param name="key">Key of comment</param>
        /// <param name="culture">Needed culture</param>
        /// <returns>Returns a localized value of comment</returns>
        public string GetLocalizedComment(string key, CultureInfo culture = null)
        {
            return Localizer[key, LocalizeType.Comment, culture];
        }
        #endregion

        /// <summary>
        /// Returns a full copy with activities, transitions and code actions all cloned.
        /// </summary>
        public ProcessDefinition Clone()
        {
            return Clone(false, false, false);
        }

        /// <summary>
        /// The three flags let a caller skip the heaviest collections. Every other collection is
        /// always rebuilt with cloned elements, so the copy can be edited without touching this
        /// definition.
        /// </summary>
        public ProcessDefinition Clone(bool doNotCloneActivities, bool doNotCloneTransitions, bool doNotCloneCodeActions)
        {
            // MemberwiseClone copies every field shallowly, including the invoker and
            // expression-manager properties and the designer settings. Only the collections
            // replaced below become independent of the source object.
            var newObject = MemberwiseClone() as ProcessDefinition;

            if (newObject == null)
                throw new Exception("Error cloning ProcessDefinition object");

            newObject.Actors = new List<ActorDefinition>();
            Actors.ForEach(a => newObject.Actors.Add(a.Clone()));

            newObject.Parameters = new List<ParameterDefinition>();
            Parameters.ForEach(a => newObject.Parameters.Add(a.Clone()));

            newObject.Timers = new List<TimerDefinition>();
            Timers.ForEach(a => newObject.Timers.Add(a.Clone()));

            // When doNotCloneActivities is true the copy has an empty activity list rather than
            // sharing the source list, so changes to the copy never reach the source.
            newObject.Activities = new List<ActivityDefinition>();
            if (!doNotCloneActivities)
            {
                Activities.ForEach(a => newObject.Activities.Add(a.Clone()));
            }

            newObject.Localization = new Localization();
            Localization.ForEach(a => newObject.Localization.Add(a.Clone()));

            // When doNotCloneCodeActions is true the copy has an empty code action list, and
            // SerializeToXElement then writes no CodeActions element for it.
            newObject.CodeActions = new List<CodeActionDefinition>();
            if (!doNotCloneCodeActions)
            {
                CodeActions.ForEach(a => newObject.CodeActions.Add(a.Clone()));
            }

            newObject.Commands = new List<CommandDefinition>();
            // Commands are cloned after Parameters so each command's input parameters can be
            // resolved against the new parameter list rather than the original one.
            Commands.ForEach(a => newObject.Commands.Add(a.Clone(newObject.Parameters)));

            newObject.Transitions = new List<TransitionDefinition>();
            if (!doNotCloneTransitions)
            {
                // Transitions are cloned last because they are rebound to the cloned actors,
                // commands, activities and timers. With doNotCloneActivities set, the activity
                // list passed here is empty, so transitions are expected to be skipped as well or
                // their From and To cannot be resolved.
                Transitions.ForEach(a => newObject.Transitions.Add(a.Clone(newObject.Actors, newObject.Commands, newObject.Activities, newObject.Timers)));
            }

            newObject.Comments = new List<CommentDefinition>();
            Comments.ForEach(a => newObject.Comments.Add(a.Clone()));

            // The tag strings are immutable, so a new list of the same references is enough. A
            // null Tags becomes an empty list.
            newObject.Tags = Tags?.Select(x => x)?.ToList() ?? new List<string>();
            // This is a new dictionary with the same keys, but its values are shared with the
            // source object and are not cloned.
            newObject.AdditionalParams = new Dictionary<string, object>(AdditionalParams);
            return newObject;
        }

        /// <summary>
        /// Helper for calling actions
        /// </summary>
        /// <returns>Returns an instance of found actions</returns>
        public string GetSchemeCodeForActionCall()
        {
            // A subprocess scheme calls actions under its root scheme code. A root scheme, or a
            // subprocess with no root code, uses its own Name.
            if (!IsSubprocessScheme || string.IsNullOrEmpty(RootSchemeCode))
                return Name;
            return RootSchemeCode;
        }

        /// <summary>
        ///  This method used for serialize a process to string
        /// </summary>
        /// <returns>Returns a serialized string with process</returns>
        public string Serialize()
        {
            return SerializeToXElement().ToString();
        }

        /// <summary>
        ///  This method used for serialize a process to XML Element
        /// </summary>
        /// <returns>Returns a serialized XML Element with process</returns>
        public XElement SerializeToXElement()
        {
            var xe = new XElement("Process");
            xe.SetAttributeValue("Name", Name);
            xe.SetAttributeValue("CanBeInlined", CanBeInlined);
            // Tags are flattened into one attribute string by the tag helper.
            xe.SetAttributeValue("Tags", TagHelper.ToTagString(this.Tags));
            xe.SetAttributeValue("LogEnabled", LogEnabled);

            // CalendarName is written only when it is set, so an empty name and a missing name
            // read back the same.
            if (!string.IsNullOrEmpty(this.CalendarName))
            {
                xe.SetAttributeValue("CalendarName", CalendarName);
            }

            var schemeDesignerGeometry = new XElement("Designer");
            schemeDesignerGeometry.SetAttributeValue("X", DesignerSettings.X);
            schemeDesignerGeometry.SetAttributeValue("Y", DesignerSettings.Y);
            schemeDesignerGeometry.SetAttributeValue("Scale", DesignerSettings.Scale);
            xe.Add(schemeDesignerGeometry);

            // ActorsForSerialize can be null when Actors is null, in which case the Length check
            // throws.
            var actorsForSerialize = ActorsForSerialize;

            if (actorsForSerialize.Length > 0)
            {
                var actors = new XElement("Actors");
                foreach (var actor in actorsForSerialize)
                {
                    var actorXe = new XElement("Actor");
                    actorXe.SetAttributeValue("Name", actor.Name);
                    actorXe.SetAttributeValue("Rule", actor.Rule);
                    actorXe.SetAttributeValue("Value", actor.Value);
                    if (actor.IsValueExpression)
                    {
                        actorXe.SetAttributeValue("IsValueExpression", actor.IsValueExpression);
                    }

                    if (actor.WasInlined)
                    {
                        actorXe.SetAttributeValue("WasInlined", actor.WasInlined);
                        actorXe.SetAttributeValue("OriginalName", actor.OriginalName);
                        actorXe.SetAttributeValue("OriginalSchemeCode", actor.OriginalSchemeCode);
                    }
                    
                    actors.Add(actorXe);
                }
                xe.Add(actors);
            }

            // Only user-defined parameters are written. The default ones are excluded by
            // ParametersForSerialize.
            var parametersForSerialize = ParametersForSerialize;

            if (parametersForSerialize.Length > 0)
            {
                var parameters = new XElement("Parameters");
                foreach (var param in parametersForSerialize)
                {
                    var paramXe = new XElement("Parameter");
                    paramXe.SetAttributeValue("Name", param.Name);

                    // The friendly type name is written so the scheme stores a readable type
                    // string instead of the runtime type object.
                    paramXe.SetAttributeValue("Type", ParsedType.GetFriendlyName(param.Type));
                    paramXe.SetAttributeValue("Purpose", param.Purpose);
                    // InitialValue is written only when it is non-empty, so an empty value and a
                    // missing value look the same after a round trip.
                    if (!string.IsNullOrEmpty(param.InitialValue))
                    {
                        paramXe.SetAttributeValue("InitialValue", param.InitialValue);
                    }
                    parameters.Add(paramXe);
                }
                xe.Add(parameters);
            }

            if (Commands.Count > 0)
            {
                var commands = new XElement("Commands");
                foreach (var command in Commands)
                {
                    var commandXe = new XElement("Command");
                    commandXe.SetAttributeValue("Name", command.Name);
                    commandXe.SetAttributeValue("Comment", command.Comment);
                    if (command.InputParameters.Count > 0)
                    {
                        var pars = new XElement("InputParameters");

                        foreach (var par in command.InputParameters)
                        {
                            var parXe = new XElement("ParameterRef");
                            parXe.SetAttributeValue("Name", par.Name);
                            parXe.SetAttributeValue("IsRequired", par.IsRequired);
                            parXe.SetAttributeValue("DefaultValue", par.DefaultValue);
                            // NameRef links the command input to the scheme parameter by name.
                            // That parameter must also be written, or be a default one, for the
                            // link to resolve.
                            parXe.SetAttributeValue("NameRef", par.Parameter.Name);
                            parXe.SetAttributeValue("Comment", par.Comment);
                            pars.Add(parXe);
                        }

                        commandXe.Add(pars);
                    }
                    commands.Add(commandXe);
                }
                xe.Add(commands);
            }

            if (Timers.Count > 0)
            {
                var timers = new XElement("Timers");
                foreach (var timer in Timers)
                {
                    var timerXe = new XElement("Timer");
                    timerXe.SetAttributeValue("Name", timer.Name);
                    timerXe.SetAttributeValue("Type", timer.Type);
                    timerXe.SetAttributeValue("Value", timer.Value);
                    timerXe.SetAttributeValue("NotOverrideIfExists", timer.NotOverrideIfExists);
                    timers.Add(timerXe);
                }
                xe.Add(timers);
            }

            if (Comments.Count > 0)
            {
                var comments = new XElement("Comments");
                foreach (var comment in Comments)
                {
                    var commentXe = new XElement("Comment");
                    commentXe.SetAttributeValue("Name", comment.Name);
                    commentXe.SetAttributeValue("Alignment", comment.Alignment);
                    commentXe.SetAttributeValue("Rotation", comment.Rotation);
                    commentXe.SetAttributeValue("Width", comment.Width);
                    commentXe.SetAttributeValue("BoldText", comment.BoldText);
                    commentXe.SetAttributeValue("ItalicText", comment.ItalicText);
                    commentXe.SetAttributeValue("UnderlineText", comment.UnderlineText);
                    commentXe.SetAttributeValue("LineThroughText", comment.LineThroughText);
                    commentXe.SetAttributeValue("FontSize", comment.FontSize);
                    commentXe.SetAttributeValue("Value", comment.Value);

                    var commentDesignerGeometry = new XElement("Designer");

                    commentDesignerGeometry.SetAttributeValue("X", comment.DesignerSettings.X);
                    commentDesignerGeometry.SetAttributeValue("Y", comment.DesignerSettings.Y);
                    commentDesignerGeometry.SetAttributeValue("Color", comment.DesignerSettings.Color);
                    //Default for AutoTextContrast - true and when not specified - solver forces it to true. So if false here, need to serialize it as false lowercased explicit for early mentioned reason
                    if (comment.DesignerSettings.AutoTextContrast == false)
                        commentDesignerGeometry.SetAttributeValue("AutoTextContrast", comment.DesignerSettings.AutoTextContrast.ToLowerCaseString());
                    commentDesignerGeometry.SetAttributeValue("Hidden", comment.DesignerSettings.Hidden);
                    if (!string.IsNullOrEmpty(comment.DesignerSettings.Group))
                        commentDesignerGeometry.SetAttributeValue("Group", comment.DesignerSettings.Group);
                    commentXe.Add(commentDesignerGeometry);

                    comments.Add(commentXe);
                }
                xe.Add(comments);
            }
            if (Activities.Count > 0)
            {
                var activities = new XElement("Activities");
                foreach (var activity in Activities)
                {
                    XElement activityXe;
                    // An inline activity stores only its name, scheme code and annotations. Its
                    // state, flags, timeouts and implementation are not written.
                    if (activity.ActivityType == ActivityType.Inline)
                    {
                        activityXe = new XElement("Inline");
                        activityXe.SetAttributeValue("Name", activity.Name);
                        activityXe.SetAttributeValue("SchemeCode", activity.SchemeCode);
                        SerializeAnnotations(activityXe, activity.Annotations);
                    }
                    else
                    {
                        activityXe = new XElement("Activity");
                        activityXe.SetAttributeValue("Name", activity.Name);

                        if (!string.IsNullOrEmpty(activity.State))
                            activityXe.SetAttributeValue("State", activity.State);

                        activityXe.SetAttributeValue("IsInitial", activity.IsInitial);
                        activityXe.SetAttributeValue("IsFinal", activity.IsFinal);
                        activityXe.SetAttributeValue("IsForSetState", activity.IsForSetState);
                        activityXe.SetAttributeValue("IsAutoSchemeUpdate", activity.IsAutoSchemeUpdate);
                        if (activity.DisablePersistState)
                            activityXe.SetAttributeValue("DisablePersistState", activity.DisablePersistState);
                        if (activity.DisablePersistTransitionHistory)
                            activityXe.SetAttributeValue("DisablePersistTransitionHistory",
                                activity.DisablePersistTransitionHistory);
                        if (activity.DisablePersistParameters)
                            activityXe.SetAttributeValue("DisablePersistParameters", activity.DisablePersistParameters);

                        // The execution timeout is written only when it is set. Extra attributes
                        // depend on the type: RetryCount for Retry, NameForSet for SetActivity and
                        // SetState, and nothing for Reject.
                        if (activity.ExecutionTimeout != null && activity.ExecutionTimeout.Type != ActivityTimeoutType.NotCorrect)
                        {
                            var timeout = new XElement("ExecutionTimeout");
                            timeout.SetAttributeValue("Timer", activity.ExecutionTimeout.Timer);
                            timeout.SetAttributeValue("Type", activity.ExecutionTimeout.Type);

                            switch (activity.ExecutionTimeout.Type)
                            {
                                case ActivityTimeoutType.Retry:
                                    timeout.SetAttributeValue("RetryCount", activity.ExecutionTimeout.RetryCount);
                                    break;
                                case ActivityTimeoutType.SetActivity:
                                case ActivityTimeoutType.SetState:
                                    timeout.SetAttributeValue("NameForSet", activity.ExecutionTimeout.NameForSet);
                                    break;
                                case ActivityTimeoutType.Reject:
                                    break;
                            }

                            activityXe.Add(timeout);
                        }
                        
                        if (activity.IdleTimeout != null && activity.IdleTimeout.Type != ActivityTimeoutType.NotCorrect)
                        {
                            // A Retry idle timeout is never written. Only the other non-NotSet
                            // types are stored, and none of them store RetryCount.
                            if (activity.IdleTimeout?.Type != ActivityTimeoutType.Retry)
                            {
                                var timeout = new XElement("IdleTimeout");
                                timeout.SetAttributeValue("Timer", activity.IdleTimeout.Timer);
                                timeout.SetAttributeValue("Type", activity.IdleTimeout.Type);
                                timeout.SetAttributeValue("NameForSet", activity.IdleTimeout.NameForSet);
                                activityXe.Add(timeout);
                            }
                        }
                        
                        if (activity.ExceptionsHandlers != null && activity.ExceptionsHandlers.Any())
                        {
                            var handlers = new XElement("ExceptionsHandlers");
                            foreach (var handler in activity.ExceptionsHandlers)
                            {
                                // Null handlers and handlers of type NotSet are skipped. The
                                // ExceptionsHandlers element is still added, even if every handler
                                // is skipped and it ends up empty.
                                if(handler == null || handler.Type == ActivityExceptionsHandlerType.NotCorrect)
                                    continue;

                                var hanlderXe = new XElement("ExceptionsHandler");
                                // Exception names are joined with ", " into a single attribute.
                                hanlderXe.SetAttributeValue("Exceptions", HelperParser.Join(", ", handler.Exceptions));
                                hanlderXe.SetAttributeValue("Type", handler.Type);
                                switch (handler.Type)
                                {
                                    case ActivityExceptionsHandlerType.Retry:
                                        hanlderXe.SetAttributeValue("RetryCount", handler.RetryCount);
                                        break;
                                    case ActivityExceptionsHandlerType.SetActivity:
                                    case ActivityExceptionsHandlerType.SetState:
                                        hanlderXe.SetAttributeValue("NameForSet", handler.NameForSet);
                                        break;
                                }

                                hanlderXe.SetAttributeValue("Order", handler.Order);
                                
                                handlers.Add(hanlderXe);
                            }
                            activityXe.Add(handlers);
                        }

                        
                        if (activity.WasInlined)
                        {
                            activityXe.SetAttributeValue("WasInlined", activity.WasInlined);
                            activityXe.SetAttributeValue("OriginalName", activity.OriginalName);
                            activityXe.SetAttributeValue("OriginalSchemeCode", activity.OriginalSchemeCode);
                            activityXe.SetAttributeValue("LastTimeInlineName", activity.LastTimeInlineName);
                            activityXe.SetAttributeValue("FirstTimeInlineName", activity.FirstTimeInlineName);
                        }

                        if (activity.Implementation != null && activity.Implementation.Any())
                        {
                            var implementation = new XElement("Implementation");
                            foreach (var step in activity.Implementation)
                            {
                                var stepXe = new XElement("ActionRef");
                                if (step.IsSystem)
                                    stepXe.SetAttributeValue("IsSystem", step.IsSystem);
                                stepXe.SetAttributeValue("Order", step.Order);
                                stepXe.SetAttributeValue("NameRef", step.ActionName);

                                if (!string.IsNullOrEmpty(step.ActionParameter))
                                {
                                    // The parameter goes in a CDATA child instead of an attribute,
                                    // so multi-line or markup-like text is kept verbatim.
                                    stepXe.Add(new XElement("ActionParameter"));
                                    var element = stepXe.Element("ActionParameter");
                                    element?.ReplaceNodes(new XCData(step.ActionParameter));
                                }

                                implementation.Add(stepXe);
                            }
                            activityXe.Add(implementation);
                        }

                        // Pre-execution steps use the same ActionRef layout as Implementation but
                        // under their own element, so both lists can be told apart when the scheme
                        // is read back.
                        if (activity.PreExecutionImplementation != null && activity.PreExecutionImplementation.Count() > 0)
                        {
                            var implementation = new XElement("PreExecutionImplementation");
                            foreach (var step in activity.PreExecutionImplementation)
                            {
                                var stepXe = new XElement("ActionRef");
                                if (step.IsSystem)
                                    stepXe.SetAttributeValue("IsSystem", step.IsSystem);
                                stepXe.SetAttributeValue("Order", step.Order);
                                stepXe.SetAttributeValue("NameRef", step.ActionName);

                                if (!string.IsNullOrEmpty(step.ActionParameter))
                                {
                                    stepXe.Add(new XElement("ActionParameter"));
                                    var element = stepXe.Element("ActionParameter");
                                    element?.ReplaceNodes(new XCData(step.ActionParameter));
                                }

                                implementation.Add(stepXe);
                            }
                            activityXe.Add(implementation);
                        }

                        SerializeAnnotations(activityXe, activity.Annotations);
                    }

                    // The user comment is written for both inline and regular activities and is
                    // wrapped in CDATA so free text survives as is.
                    if (!string.IsNullOrEmpty(activity.UserComment))
                    {
                        activityXe.Add(new XElement("UserComment"));
                        var element = activityXe.Element("UserComment");
                        element?.ReplaceNodes(new XCData(activity.UserComment));
                    }

                    // The element is added to the parent before its Designer child is attached.
                    // This still works because XElement is a reference object, so later Add calls
                    // on it show up in the tree.
                    activities.Add(activityXe);


                    var actDesignerGeometry = new XElement("Designer");
                    actDesignerGeometry.SetAttributeValue("X", activity.DesignerSettings.X);
                    actDesignerGeometry.SetAttributeValue("Y", activity.DesignerSettings.Y);
                    actDesignerGeometry.SetAttributeValue("Color", activity.DesignerSettings.Color);
                    //Default for AutoTextContrast - true and when not specified - solver forces it to true. So if false here, need to serialize it as false lowercased explicit for early mentioned reason
                    if (activity.DesignerSettings.AutoTextContrast == false)
                        actDesignerGeometry.SetAttributeValue("AutoTextContrast", activity.DesignerSettings.AutoTextContrast.ToLowerCaseString());
                    actDesignerGeometry.SetAttributeValue("Hidden", activity.DesignerSettings.Hidden);
                    if (!string.IsNullOrEmpty(activity.DesignerSettings.Group))
                        actDesignerGeometry.SetAttributeValue("Group", activity.DesignerSettings.Group);
                    activityXe.Add(actDesignerGeometry);

                    if (activity.DesignerSettings.InlineElementSettings != null)
                    {
                        var inlineDesignerGeometry = new XElement("InlineDesigner");
                        inlineDesignerGeometry.SetAttributeValue("X", activity.DesignerSettings.InlineElementSettings.X);
                        inlineDesignerGeometry.SetAttributeValue("Y", activity.DesignerSettings.InlineElementSettings.Y);
                        if (!string.IsNullOrEmpty(activity.DesignerSettings.InlineElementSettings.Group))
                            inlineDesignerGeometry.SetAttributeValue("Group",
                                activity.DesignerSettings.InlineElementSettings.Group);
                        activityXe.Add(inlineDesignerGeometry);
                    }
                }
                xe.Add(activities);
            }

            if (Transitions.Count > 0)
            {
                var transitions = new XElement("Transitions");
                foreach (var transition in Transitions)
                {
                    var transitionXe = new XElement("Transition");
                    transitionXe.SetAttributeValue("Name", transition.Name);
                    // To and From are stored by activity name, so activity names must be unique
                    // for the links to resolve.
                    transitionXe.SetAttributeValue("To", transition.To.Name);
                    transitionXe.SetAttributeValue("From", transition.From.Name);
                    transitionXe.SetAttributeValue("Classifier", transition.Classifier);
                    transitionXe.SetAttributeValue("AllowConcatenationType", transition.AllowConcatenationType);
                    transitionXe.SetAttributeValue("RestrictConcatenationType", transition.RestrictConcatenationType);
                    transitionXe.SetAttributeValue("ConditionsConcatenationType", transition.ConditionsConcatenationType);
                    transitionXe.SetAttributeValue("DisableParentStateControl", transition.DisableParentStateControl);
                    transitionXe.SetAttributeValue("InlinedFinalActivityName", transition.InlinedFinalActivityName);
                    
                    if (!string.IsNullOrEmpty(transition.UserComment))
                    {
                        transitionXe.Add(new XElement("UserComment"));
                        var element = transitionXe.Element("UserComment");
                        element?.ReplaceNodes(new XCData(transition.UserComment));
                    }

                    // The fork-only attributes are written only for fork transitions. Start writes
                    // the startup data and leaves out the merge data, Finalize writes the merge
                    // data and leaves out the startup data, and None writes both.
                    if (transition.IsFork)
                    {
                        transitionXe.SetAttributeValue("IsFork", transition.IsFork);
                        if (transition.SubprocessInOutDefinition != SubprocessInOutDefinition.Auto)
                        {
                            transitionXe.SetAttributeValue("SubprocessInOutDefinition", transition.SubprocessInOutDefinition);
                        }
                        if (transition.SubprocessInOutDefinition != SubprocessInOutDefinition.Finalize)
                        {
                            // A startup type is written only for Auto and Command triggers.
                            if (transition.Trigger.Type == TriggerType.Auto || transition.Trigger.Type == TriggerType.Command)
                                transitionXe.SetAttributeValue("SubprocessStartupType", transition.SubprocessStartupType);
                            
                            transitionXe.SetAttributeValue("SubprocessStartupParameterCopyStrategy", transition.SubprocessStartupParameterCopyStrategy);

                            if (!string.IsNullOrEmpty(transition.SubprocessId))
                            {
                                transitionXe.Add(new XElement("SubprocessId"));
                                var element = transitionXe.Element("SubprocessId");
                                element?.ReplaceNodes(new XCData(transition.SubprocessId));
                            }

                            if (!string.IsNullOrEmpty(transition.SubprocessName))
                            {
                                transitionXe.Add(new XElement("SubprocessName"));
                                var element = transitionXe.Element("SubprocessName");
                                element?.ReplaceNodes(new XCData(transition.SubprocessName));
                            }

                            // This attribute was already written unconditionally above, so setting
                            // it again here only overwrites it with the same value.
                            if (transition.DisableParentStateControl)
                                transitionXe.SetAttributeValue("DisableParentStateControl",
                                    transition.DisableParentStateControl);
                        }

                        if (transition.SubprocessInOutDefinition != SubprocessInOutDefinition.Start)
                        {
                            if (transition.MergeViaSetState)
                                transitionXe.SetAttributeValue("MergeViaSetState", transition.MergeViaSetState);
                            transitionXe.SetAttributeValue("SubprocessFinalizeParameterMergeStrategy",
                                transition.SubprocessFinalizeParameterMergeStrategy);
                        }

                        // The specified parameter list is kept only when one of the strategies
                        // actually uses it. Otherwise the value is dropped from the stored scheme.
                        if (!string.IsNullOrWhiteSpace(transition.SubprocessSpecifiedParameters))
                        {
                            if (transition.SubprocessFinalizeParameterMergeStrategy == SubprocessFinalizeParameterMergeStrategy.OverwriteSpecified
                             || transition.SubprocessFinalizeParameterMergeStrategy == SubprocessFinalizeParameterMergeStrategy.DontOverwriteSpecified
                             || transition.SubprocessStartupParameterCopyStrategy == SubprocessStartupParameterCopyStrategy.CopySpecified
                             || transition.SubprocessStartupParameterCopyStrategy == SubprocessStartupParameterCopyStrategy.IgnoreSpecified)
                            {
                                transitionXe.SetAttributeValue("SubprocessSpecifiedParameters", transition.SubprocessSpecifiedParameters);
                            }
                        }
                    }

                    if (transition.WasInlined)
                    {
                        transitionXe.SetAttributeValue("WasInlined", transition.WasInlined);
                        transitionXe.SetAttributeValue("OriginalName", transition.OriginalName);
                        transitionXe.SetAttributeValue("OriginalSchemeCode", transition.OriginalSchemeCode);
                        transitionXe.SetAttributeValue("LastTimeInlineName", transition.LastTimeInlineName);
                        transitionXe.SetAttributeValue("FirstTimeInlineName", transition.FirstTimeInlineName);
                    }
                    
                    if (transition.Restrictions != null && transition.Restrictions.Count > 0)
                    {
                        var restrictions = new XElement("Restrictions");
                        foreach (var restriction in transition.Restrictions)
                        {
                            var restrictionXe = new XElement("Restriction");
                            restrictionXe.SetAttributeValue("Type", restriction.Type);
                            // A restriction without an actor is written with no NameRef.
                            if (restriction.Actor != null)
                                restrictionXe.SetAttributeValue("NameRef", restriction.Actor.Name);
                            restrictions.Add(restrictionXe);
                        }
                        transitionXe.Add(restrictions);
                    }
                    
                    {
                        // A transition always has exactly one trigger, yet it is written inside a
                        // Triggers list element. NameRef is left out when it is blank.
                        var triggers = new XElement("Triggers");
                        var transitionTrigger = transition.Trigger;
                        var triggerXe = new XElement("Trigger");
                        triggerXe.SetAttributeValue("Type", transitionTrigger.Type);
                        var nameRef = transitionTrigger.NameRef;
                        if (!string.IsNullOrWhiteSpace(nameRef))
                            triggerXe.SetAttributeValue("NameRef", nameRef);
                        triggers.Add(triggerXe);

                        transitionXe.Add(triggers);

                        if (transition.Conditions.Any())
                        {
                            var conditions = new XElement("Conditions");
                            foreach (var condition in transition.Conditions)
                            {
                                var conditionXe = new XElement("Condition");
                                conditionXe.SetAttributeValue("Type", condition.Type);

                                // An expression condition stores its text as CDATA. An action
                                // condition stores the action name as NameRef. Other condition
                                // types store only their Type.
                                if (condition.Type == ConditionType.Expression && condition.Expression != null)
                                {
                                    conditionXe.SetAttributeValue("ConditionInversion", condition.ConditionInversion);

                                    if (!string.IsNullOrEmpty(condition.Expression))
                                    {
                                        conditionXe.Add(new XElement("Expression"));

                                        var element = conditionXe.Element("Expression");
                                        element?.ReplaceNodes(new XCData(condition.Expression));
                                    }
                                }
                                else if (condition.Type == ConditionType.Action && condition.Action != null)
                                {
                                    conditionXe.SetAttributeValue("NameRef", condition.Action.ActionName);
                                    conditionXe.SetAttributeValue("ConditionInversion", condition.ConditionInversion);
                                    if (!string.IsNullOrEmpty(condition.Action.ActionParameter))
                                    {
                                        conditionXe.Add(new XElement("ActionParameter"));
                                        var element = conditionXe.Element("ActionParameter");
                                        element?.ReplaceNodes(new XCData(condition.Action.ActionParameter));
                                    }
                                }

                                // ResultOnPreExecution is written only for Action and Expression
                                // conditions. Other condition types drop it.
                                if (condition.ResultOnPreExecution.HasValue)
                                {
                                    if (condition.Type == ConditionType.Action ||
                                        condition.Type == ConditionType.Expression)
                                        conditionXe.SetAttributeValue("ResultOnPreExecution", condition.ResultOnPreExecution);
                                }

                                conditions.Add(conditionXe);
                            }
                            transitionXe.Add(conditions);
                        }

                        SerializeAnnotations(transitionXe, transition.Annotations);

                        transitions.Add(transitionXe);

                        var ransDesignerGeometry = new XElement("Designer");
                        ransDesignerGeometry.SetAttributeValue("X", transition.DesignerSettings.X);
                        ransDesignerGeometry.SetAttributeValue("Y", transition.DesignerSettings.Y);
                        ransDesignerGeometry.SetAttributeValue("Hidden", transition.DesignerSettings.Hidden);
                        ransDesignerGeometry.SetAttributeValue("OverwriteActivityTo", transition.DesignerSettings.OverwriteActivityTo);
                        ransDesignerGeometry.SetAttributeValue("Color", transition.DesignerSettings.Color);
                        //Default for AutoTextContrast - true and when not specified - solver forces it to true. So if false here, need to serialize it as false lowercased explicit for early mentioned reason
                        if (transition.DesignerSettings.AutoTextContrast == false)
                            ransDesignerGeometry.SetAttributeValue("AutoTextContrast", transition.DesignerSettings.AutoTextContrast.ToLowerCaseString());
                        transitionXe.Add(ransDesignerGeometry);
                    }
                }
                xe.Add(transitions);
            }

            if (CodeActions.Any())
            {
                var actions = new XElement("CodeActions");
                foreach (var action in CodeActions)
                {
                    // Code actions with empty code are not written at all, so they are lost when
                    // the scheme is saved and reloaded.
                    if (!string.IsNullOrEmpty(action.ActionCode))
                    {
                        var actionXe = new XElement("CodeAction");
                        actionXe.SetAttributeValue("Name", action.Name);
                        actionXe.SetAttributeValue("Type", action.Type.ToString());
                        actionXe.SetAttributeValue("IsGlobal", action.IsGlobal.ToString());
                        // The booleans are written with ToString, which gives "True" or "False",
                        // while other flags rely on SetAttributeValue formatting, which gives
                        // lowercase values.
                        actionXe.SetAttributeValue("IsAsync", action.IsAsync.ToString());

                        actionXe.Add(new XElement("ActionCode"));
                        var wc = actionXe.Element("ActionCode");
                        wc?.ReplaceNodes(new XCData(action.ActionCode));

                        if (!string.IsNullOrWhiteSpace(action.Usings))
                        {
                            actionXe.Add(new XElement("Usings"));
                            var element = actionXe.Element("Usings");
                            element?.ReplaceNodes(new XCData(action.Usings));
                        }
                        
                        if (!string.IsNullOrWhiteSpace(action.ExcludedUsings))
                        {
                            actionXe.Add(new XElement("ExcludedUsings"));
                            var element = actionXe.Element("ExcludedUsings");
                            element?.ReplaceNodes(new XCData(action.ExcludedUsings));
                        }
                        
                        //inline attributes
                        if (action.WasInlined)
                        {
                            actionXe.SetAttributeValue("WasInlined", action.WasInlined);
                            actionXe.SetAttributeValue("OriginalName", action.OriginalName);
                            actionXe.SetAttributeValue("OriginalSchemeCode", action.OriginalSchemeCode);
                        }

                        if (action.ParameterDefinitions != null && action.ParameterDefinitions.Any())
                        {
                            var solutionParameterDefenitions = new XElement("Parameters");
                            foreach (var param in action.ParameterDefinitions)
                            {
                                var paramDefinition = new XElement("Parameter");
                                // These attribute names are lowercase, unlike the rest of the
                                // scheme, and readers must use the same spelling.
                                paramDefinition.SetAttributeValue("name", param.Name);
                                paramDefinition.SetAttributeValue("type", param.Type);
                                paramDefinition.SetAttributeValue("title", param.Title);
                                paramDefinition.SetAttributeValue("isRequired", param.IsRequired);
                                if (!string.IsNullOrEmpty(param.DefaultValue))
                                {
                                    paramDefinition.Add(new XElement("DefaultValue"));
                                    var element = paramDefinition.Element("DefaultValue");
                                    element?.ReplaceNodes(new XCData(param.DefaultValue));
                                }

                                // Dropdown values are written only for dropdown-typed parameters,
                                // even if other parameter types carry some.
                                if (param.Type.IsDropdown())
                                {
                                    foreach (var dependenciesValue in param.DropdownValues)
                                    {
                                        var dependenciesValueXe = new XElement("DropdownValue");
                                        dependenciesValueXe.SetAttributeValue("name", dependenciesValue.Name);
                                        dependenciesValueXe.SetAttributeValue("value", dependenciesValue.Value);
                                        paramDefinition.Add(dependenciesValueXe);
                                    }
                                }

                                solutionParameterDefenitions.Add(paramDefinition);
                            }
                            actionXe.Add(solutionParameterDefenitions);
                        }

                        actions.Add(actionXe);
                    }
                }
                xe.Add(actions);

                // Common usings are written only when the scheme has at least one non-global code
                // action, since only those can use them. They are written outside the CodeActions
                // element.
                if (!string.IsNullOrWhiteSpace(CodeActionsCommonUsings))
                {
                    if (CodeActions.Any(ca => !ca.IsGlobal))
                    {
                        xe.Add(new XElement("CodeActionsCommonUsings"));
                        var codeactionusings = xe.Element("CodeActionsCommonUsings");
                        codeactionusings?.ReplaceNodes(new XCData(CodeActionsCommonUsings ?? string.Empty));
                    }
                }
            }

            // Translations are written last, one Localize element each, with IsDefault stored as
            // "True" or "False".
            if (Localization.Count > 0)
            {
                var localization = new XElement("Localization");
                foreach (var localize in Localization)
                {
                    var localizeXe = new XElement("Localize");
                    localizeXe.SetAttributeValue("Type", localize.Type);
                    localizeXe.SetAttributeValue("IsDefault", localize.IsDefault.ToString());
                    localizeXe.SetAttributeValue("Culture", localize.Culture);
                    localizeXe.SetAttributeValue("ObjectName", localize.ObjectName);
                    localizeXe.SetAttributeValue("Value", localize.Value);
                    localization.Add(localizeXe);
                }
                xe.Add(localization);
            }

            return xe;
        }

        #region Helper methods
        /// <summary>
        /// Annotations missing a name or a JSON value are skipped. The Annotations element is still
        /// added when every entry is skipped.
        /// </summary>
        private void SerializeAnnotations(XElement itemXe, IList<Annotation> annotations)
        {
            if (annotations != null && annotations.Count > 0)
            {
                XElement items = new XElement("Annotations");

                foreach (var i in annotations)
                {
                    if (!string.IsNullOrEmpty(i.Name) && !string.IsNullOrEmpty(i.JsonValue))
                    {
                        var annotation = new XElement("Annotation");
                        annotation.SetAttributeValue("Name", i.Name);
                        // The JSON goes in as CDATA so quotes and braces are kept verbatim.
                        annotation.ReplaceNodes(new XCData(i.JsonValue));
                        items.Add(annotation);
                    }
                }


                itemXe.Add(items);
            }
        }
        #endregion

        #region Annotation

        /// <summary>
        /// Throws ActivityNotFoundException if the activity does not exist. The conversion to T is
        /// done by the activity.
        /// </summary>
        public T GetActivityAnnotation<T>(string activityName, string name)
        {
            return this.FindActivity(activityName).GetAnnotation<T>(name);
        }

        public string GetActivityAnnotation(string activityName, string name)
        {
            return this.FindActivity(activityName).GetAnnotation(name);
        }

        /// <summary>
        /// Throws TransitionNotFoundException if the transition does not exist.
        /// </summary>
        public T GetTransitionAnnotation<T>(string transitionName, string name)
        {
            return this.FindTransition(transitionName).GetAnnotation<T>(name);
        }

        public string GetTransitionAnnotation(string transitionName, string name)
        {
            return this.FindTransition(transitionName).GetAnnotation(name);
        }

        #endregion
    }
}
