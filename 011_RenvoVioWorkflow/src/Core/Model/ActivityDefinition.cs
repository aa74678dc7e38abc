using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Model
{
    /// <summary>
    /// Activity of a scheme: a point where the process stops or passes through, with the actions
    /// it runs. An inline activity only stands for another scheme (SchemeCode) that is inlined in
    /// its place when the scheme is built.
    /// </summary>
    public class ActivityDefinition : BaseDefinition, IOrdinaryActivity, IInlineActivity
    {
        private const string InlineInputParametersAnnotationName = "__inlineInputParameters";
        private const string InlineOutputParametersAnnotationName = "__inlineOutputParameters";

        /// <summary>
        /// State of the process while it is in this activity. Null or empty for an activity
        /// without a state.
        /// </summary>
        public string State { get; set; }

        /// <summary>
        /// The process starts in the initial activity
        /// </summary>
        public bool IsInitial { get; set; }

        /// <summary>
        /// The process ends in a final activity
        /// </summary>
        public bool IsFinal { get; set; }

        /// <summary>
        /// The state of this activity can be set directly (SetState)
        /// </summary>
        public bool IsForSetState { get; set; }

        /// <summary>
        /// A process that enters this activity switches to the newest version of its scheme
        /// </summary>
        public bool IsAutoSchemeUpdate { get; set; }

        /// <summary>
        /// Ordinary or Inline
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(SystemStringEnumConverter<ActivityType>))]
        public ActivityType ActivityType { get; set; }

        /// <summary>
        /// Code of the scheme an inline activity stands for
        /// </summary>
        public string SchemeCode { get; set; }

        /// <summary>
        /// Actions run when the process enters the activity
        /// </summary>
        public List<ActionDefinitionReference> Implementation { get; set; } = new List<ActionDefinitionReference>();

        /// <summary>
        /// Actions run when the process passes the activity in pre-execution mode
        /// </summary>
        public List<ActionDefinitionReference> PreExecutionImplementation { get; set; } = new List<ActionDefinitionReference>();

        public List<Annotation> Annotations { get; set; } = new List<Annotation>();

        /// <summary>
        /// What happens when the actions of the activity run longer than the timeout
        /// </summary>
        public ActivityTimeout ExecutionTimeout { get; set; }

        /// <summary>
        /// What happens when the process stays in the activity longer than the timeout
        /// </summary>
        public ActivityTimeout IdleTimeout { get; set; }

        /// <summary>
        /// Reactions to exceptions thrown by the actions of the activity
        /// </summary>
        public List<ActivityExceptionsHandler> ExceptionsHandlers { get; set; } = new List<ActivityExceptionsHandler>();

        /// <summary>
        /// The state and activity of the process are not saved when it enters this activity
        /// </summary>
        public bool DisablePersistState { get; set; }

        /// <summary>
        /// No transition history record is written for transitions into this activity
        /// </summary>
        public bool DisablePersistTransitionHistory { get; set; }

        /// <summary>
        /// The process parameters are not saved when the process enters this activity
        /// </summary>
        public bool DisablePersistParameters { get; set; }

        /// <summary>
        /// Free text of the scheme author
        /// </summary>
        public string UserComment { get; set; }

        /// <summary>
        /// Set when the activity was copied into this scheme by inlining
        /// </summary>
        public bool WasInlined { get; set; }

        /// <summary>
        /// Name of the activity in the scheme it was inlined from
        /// </summary>
        public string OriginalName { get; set; }

        /// <summary>
        /// Code of the scheme the activity was inlined from
        /// </summary>
        public string OriginalSchemeCode { get; set; }

        /// <summary>
        /// Inline activity the activity was inlined through the first time
        /// </summary>
        public string FirstTimeInlineName { get; set; }

        /// <summary>
        /// Inline activity the activity was inlined through the last time; differs from
        /// FirstTimeInlineName when it was inlined over several levels
        /// </summary>
        public string LastTimeInlineName { get; set; }

        /// <summary>
        /// Depth of the subprocess the activity belongs to; 0 for the main process. Set when the
        /// subprocesses of the scheme are marked up.
        /// </summary>
        public int NestingLevel { get; set; }

        /// <summary>
        /// Type of the custom activity this activity was made from, kept in the annotation named
        /// FormBase.CustomTypeAnnotationName; null for an ordinary activity.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public string CustomType => GetAnnotation(FormBase.CustomTypeAnnotationName);

        /// <summary>
        /// JSON array of ParameterMapping that fills the parameters of an inlined scheme. Kept in
        /// an annotation, so it is stored with the scheme like the rest of an inline activity.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public string InlineInputParameters
        {
            get => GetAnnotation(InlineInputParametersAnnotationName);
            set => SetAnnotation(InlineInputParametersAnnotationName, value);
        }

        /// <summary>
        /// JSON array of ParameterMapping that returns parameters from an inlined scheme. Kept in
        /// an annotation, like InlineInputParameters.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public string InlineOutputParameters
        {
            get => GetAnnotation(InlineOutputParametersAnnotationName);
            set => SetAnnotation(InlineOutputParametersAnnotationName, value);
        }

        /// <summary>
        /// The activity has a state
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsState => !string.IsNullOrEmpty(State);

        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public bool HaveImplementation => Implementation != null && Implementation.Count > 0;

        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public bool HavePreExecutionImplementation => PreExecutionImplementation != null && PreExecutionImplementation.Count > 0;

        /// <summary>
        /// Creates an ordinary activity from the attribute texts of a scheme. Flags that do not
        /// parse as a boolean are false. A true disablePersist is the older form of setting all
        /// three DisablePersist flags.
        /// </summary>
        internal static ActivityDefinition Create(string name, string state, string isInitial, string isFinal, string isForSetState,
            string isAutoSchemeUpdate, string disablePersist, string disablePersistState, string disablePersistTransitionHistory,
            string disablePersistParameters)
        {
            var disableAll = ParseFlag(disablePersist);

            return Create(name, state,
                ParseFlag(isInitial),
                ParseFlag(isFinal),
                ParseFlag(isForSetState),
                ParseFlag(isAutoSchemeUpdate),
                disableAll || ParseFlag(disablePersistState),
                disableAll || ParseFlag(disablePersistTransitionHistory),
                disableAll || ParseFlag(disablePersistParameters));
        }

        public static ActivityDefinition Create(string name, string state, bool isInitial, bool isFinal, bool isForSetState,
            bool isAutoSchemeUpdate, bool disablePersistState, bool disablePersistTransitionHistory, bool disablePersistParameters)
        {
            return new ActivityDefinition
            {
                Name = name,
                State = state,
                IsInitial = isInitial,
                IsFinal = isFinal,
                IsForSetState = isForSetState,
                IsAutoSchemeUpdate = isAutoSchemeUpdate,
                DisablePersistState = disablePersistState,
                DisablePersistTransitionHistory = disablePersistTransitionHistory,
                DisablePersistParameters = disablePersistParameters,
                ActivityType = ActivityType.Ordinary
            };
        }

        /// <summary>
        /// Creates an ordinary activity without a state, as the engine adds to a scheme for its own
        /// routing. allowSettingState makes it an activity for SetState and allowSchemeChanging an
        /// auto scheme update activity. The activity model has no rules for direct and indirect
        /// transitions, triggering or parameter setting, so the other flags can only be false.
        /// </summary>
        /// <exception cref="NotSupportedException">If ignoreConditionsForDirect, prohibitDirect,
        /// prohibitInDirect, prohibitTriggering or allowSettingAllParameters is true</exception>
        internal static ActivityDefinition Create(string name, bool ignoreConditionsForDirect, bool prohibitDirect, bool prohibitInDirect,
            bool prohibitTriggering, bool allowSettingState, bool allowSettingAllParameters, bool allowSchemeChanging)
        {
            if (ignoreConditionsForDirect || prohibitDirect || prohibitInDirect || prohibitTriggering || allowSettingAllParameters)
            {
                throw new NotSupportedException(
                    $"Activity {name}: direct, indirect, triggering and parameter rules are not supported by the activity model");
            }

            return Create(name, null, false, false, allowSettingState, allowSchemeChanging, false, false, false);
        }

        /// <summary>
        /// Creates an inline activity standing for the scheme schemeCode.
        /// </summary>
        public static ActivityDefinition CreateInlineActivity(string name, string schemeCode)
        {
            return new ActivityDefinition
            {
                Name = name,
                SchemeCode = schemeCode,
                ActivityType = ActivityType.Inline
            };
        }

        /// <summary>
        /// Appends an action to Implementation.
        /// </summary>
        public void AddAction(ActionDefinitionReference action)
        {
            Implementation ??= new List<ActionDefinitionReference>();
            Implementation.Add(action);
        }

        /// <summary>
        /// Appends an action to PreExecutionImplementation.
        /// </summary>
        public void AddPreExecutionAction(ActionDefinitionReference action)
        {
            PreExecutionImplementation ??= new List<ActionDefinitionReference>();
            PreExecutionImplementation.Add(action);
        }

        /// <summary>
        /// Raw value of the first annotation with the given name (ordinal), or null when there is
        /// none.
        /// </summary>
        public string GetAnnotation(string name)
        {
            return Annotations?.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.Ordinal))?.JsonValue;
        }

        /// <summary>
        /// Value of the annotation deserialized to T, or default(T) when there is none. For string
        /// the raw value is returned, since annotations often hold plain text.
        /// </summary>
        public T GetAnnotation<T>(string name)
        {
            var value = GetAnnotation(name);

            if (value == null)
                return default(T);

            if (typeof(T) == typeof(string))
                return (T)(object)value;

            return ParametersSerializer.Deserialize<T>(value);
        }

        /// <summary>
        /// Returns a copy that can be changed without touching this activity: the actions,
        /// annotations, timeouts, exception handlers and designer settings are copied as well.
        /// </summary>
        public ActivityDefinition Clone()
        {
            var activity = base.Clone() as ActivityDefinition;
            if (activity == null)
            {
                throw new Exception("Error cloning ActivityDefinition object");
            }

            activity.Implementation = Implementation?.Select(a => a.Clone()).ToList();
            activity.PreExecutionImplementation = PreExecutionImplementation?.Select(a => a.Clone()).ToList();
            activity.Annotations = Annotations?.Select(Annotation.Create).ToList();
            activity.ExecutionTimeout = ExecutionTimeout?.Clone();
            activity.IdleTimeout = IdleTimeout?.Clone();
            activity.ExceptionsHandlers = ExceptionsHandlers?.Select(h => h.Clone()).ToList();

            return activity;
        }

        /// <summary>
        /// Updates the first annotation with the given name, or adds one. A null value removes the
        /// annotations with that name.
        /// </summary>
        private void SetAnnotation(string name, string value)
        {
            if (value == null)
            {
                Annotations?.RemoveAll(a => string.Equals(a.Name, name, StringComparison.Ordinal));
                return;
            }

            Annotations ??= new List<Annotation>();
            var annotation = Annotations.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.Ordinal));

            if (annotation != null)
            {
                annotation.JsonValue = value;
            }
            else
            {
                Annotations.Add(new Annotation { Name = name, JsonValue = value });
            }
        }

        private static bool ParseFlag(string value)
        {
            bool.TryParse(value, out var result);
            return result;
        }
    }
}
