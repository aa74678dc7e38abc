using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Helpers;

namespace RenvoVio.Workflow.Core.Model
{
    /// <summary>
    /// A transition of the scheme from one activity to another: what fires it (Trigger), who may
    /// fire it (Restrictions), when it is taken (Conditions) and, for a fork, how it starts or
    /// finalizes a subprocess.
    /// </summary>
    public sealed class TransitionDefinition : BaseDefinition
    {
        public ActivityDefinition From { get; set; }

        public ActivityDefinition To { get; set; }

        public TriggerDefinition Trigger { get; set; }

        /// <summary>
        /// Conditions combined by ConditionsConcatenationType
        /// </summary>
        public List<ConditionDefinition> Conditions { get; set; }

        /// <summary>
        /// Actors allowed or restricted to fire a command transition
        /// </summary>
        public List<RestrictionDefinition> Restrictions { get; set; }

        [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(SystemStringEnumConverter<TransitionClassifier>))]
        public TransitionClassifier Classifier { get; set; }

        /// <summary>
        /// How the Allow restrictions combine
        /// </summary>
        [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(SystemStringEnumConverter<ConcatenationType>))]
        public ConcatenationType AllowConcatenationType { get; set; }

        /// <summary>
        /// How the Restrict restrictions combine
        /// </summary>
        [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(SystemStringEnumConverter<ConcatenationType>))]
        public ConcatenationType RestrictConcatenationType { get; set; }

        /// <summary>
        /// How the conditions combine
        /// </summary>
        [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(SystemStringEnumConverter<ConcatenationType>))]
        public ConcatenationType ConditionsConcatenationType { get; set; }

        /// <summary>
        /// The transition starts or finalizes a subprocess
        /// </summary>
        public bool IsFork { get; set; }

        /// <summary>
        /// Whether the fork starts or finalizes a subprocess, as found by the subprocess markup of
        /// the scheme; NotFork until the scheme is marked up.
        /// </summary>
        [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(SystemStringEnumConverter<TransitionForkType>))]
        public TransitionForkType ForkType { get; set; }

        /// <summary>
        /// A finalizing fork merges the subprocess by setting the state of the parent process
        /// instead of executing the transition
        /// </summary>
        public bool MergeViaSetState { get; set; }

        /// <summary>
        /// The subprocess may live on whatever activity the parent process is in
        /// </summary>
        public bool DisableParentStateControl { get; set; }

        /// <summary>
        /// Expression or text giving the name of the started subprocess
        /// </summary>
        public string SubprocessName { get; set; }

        /// <summary>
        /// Expression giving the id of the started subprocess
        /// </summary>
        public string SubprocessId { get; set; }

        /// <summary>
        /// Names of the parameters the copy and merge strategies name, separated by ','
        /// </summary>
        public string SubprocessSpecifiedParameters { get; set; }

        /// <summary>
        /// SubprocessSpecifiedParameters split on ',' and trimmed; empty when none are specified.
        /// A new list on every read.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public List<string> SubprocessSpecifiedParametersList => HelperParser.SplitWithTrim(SubprocessSpecifiedParameters, ",");

        [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(SystemStringEnumConverter<SubprocessStartupType>))]
        public SubprocessStartupType SubprocessStartupType { get; set; }

        [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(SystemStringEnumConverter<SubprocessStartupParameterCopyStrategy>))]
        public SubprocessStartupParameterCopyStrategy SubprocessStartupParameterCopyStrategy { get; set; }

        [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(SystemStringEnumConverter<SubprocessFinalizeParameterMergeStrategy>))]
        public SubprocessFinalizeParameterMergeStrategy SubprocessFinalizeParameterMergeStrategy { get; set; }

        /// <summary>
        /// Whether the fork is marked as starting or finalizing a subprocess; Auto leaves it to the
        /// subprocess markup
        /// </summary>
        [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(SystemStringEnumConverter<SubprocessInOutDefinition>))]
        public SubprocessInOutDefinition SubprocessInOutDefinition { get; set; }

        public List<Annotation> Annotations { get; set; }

        /// <summary>
        /// Free text the user attached in the designer
        /// </summary>
        public string UserComment { get; set; }

        #region Inline

        public bool WasInlined { get; set; }

        /// <summary>
        /// Inline activity through which the transition first came into a scheme
        /// </summary>
        public string FirstTimeInlineName { get; set; }

        /// <summary>
        /// Inline activity through which the transition came into this scheme
        /// </summary>
        public string LastTimeInlineName { get; set; }

        /// <summary>
        /// Final activity of the inlined scheme that this transition replaces as its source
        /// </summary>
        public string InlinedFinalActivityName { get; set; }

        public string OriginalName { get; set; }

        public string OriginalSchemeCode { get; set; }

        #endregion

        /// <summary>
        /// The transition has an Always condition, so it is taken without evaluating anything
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsAlwaysTransition => Conditions != null && Conditions.Any(c => c.Type == ConditionType.Always);

        /// <summary>
        /// The transition has an action or expression condition that must be evaluated before it
        /// is taken
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsConditionTransition => Conditions != null &&
                                             Conditions.Any(c => c.Type == ConditionType.Action || c.Type == ConditionType.Expression);

        /// <summary>
        /// A new automatic, unconditional transition without a name.
        /// </summary>
        public static TransitionDefinition Create(ActivityDefinition from, ActivityDefinition to)
        {
            return new TransitionDefinition
            {
                From = from,
                To = to,
                Trigger = TriggerDefinition.Auto,
                Conditions = new List<ConditionDefinition> { ConditionDefinition.Always },
                Restrictions = new List<RestrictionDefinition>(),
                Annotations = new List<Annotation>(),
                DesignerSettings = new DesignerSettings()
            };
        }

        /// <summary>
        /// The form used by the parser. The trigger is taken as given; a null condition list
        /// becomes an empty one. Restrictions start empty and are added by AddRestriction.
        /// </summary>
        public static TransitionDefinition Create(string name, TransitionClassifier classifier, ConcatenationType allowConcatenationType,
            ConcatenationType restrictConcatenationType, ConcatenationType conditionsConcatenationType, ActivityDefinition from, ActivityDefinition to,
            TriggerDefinition trigger, List<ConditionDefinition> conditions)
        {
            return new TransitionDefinition
            {
                Name = name,
                Classifier = classifier,
                AllowConcatenationType = allowConcatenationType,
                RestrictConcatenationType = restrictConcatenationType,
                ConditionsConcatenationType = conditionsConcatenationType,
                From = from,
                To = to,
                Trigger = trigger,
                Conditions = conditions ?? new List<ConditionDefinition>(),
                Restrictions = new List<RestrictionDefinition>(),
                Annotations = new List<Annotation>(),
                DesignerSettings = new DesignerSettings()
            };
        }

        /// <summary>
        /// Makes the transition a fork with the given subprocess settings and returns it.
        /// </summary>
        public TransitionDefinition SetSubprocessSettings(string subprocessName, string subprocessId, bool mergeViaSetState, bool disableParentStateControl,
            SubprocessInOutDefinition subprocessInOutDefinition, SubprocessStartupType subprocessStartupType,
            SubprocessStartupParameterCopyStrategy subprocessStartupParameterCopyStrategy,
            SubprocessFinalizeParameterMergeStrategy subprocessFinalizeParameterMergeStrategy, string subprocessSpecifiedParameters)
        {
            IsFork = true;
            SubprocessName = subprocessName;
            SubprocessId = subprocessId;
            MergeViaSetState = mergeViaSetState;
            DisableParentStateControl = disableParentStateControl;
            SubprocessInOutDefinition = subprocessInOutDefinition;
            SubprocessStartupType = subprocessStartupType;
            SubprocessStartupParameterCopyStrategy = subprocessStartupParameterCopyStrategy;
            SubprocessFinalizeParameterMergeStrategy = subprocessFinalizeParameterMergeStrategy;
            SubprocessSpecifiedParameters = subprocessSpecifiedParameters;
            return this;
        }

        /// <summary>
        /// Adds a restriction; the list is created when the transition has none.
        /// </summary>
        public void AddRestriction(RestrictionDefinition restriction)
        {
            Restrictions ??= new List<RestrictionDefinition>();
            Restrictions.Add(restriction);
        }

        /// <summary>
        /// Returns the JSON value of the annotation, or null when the transition has no annotation
        /// of that name.
        /// </summary>
        public string GetAnnotation(string name)
        {
            return Annotations?.FirstOrDefault(a => a.Name == name)?.JsonValue;
        }

        /// <summary>
        /// Deserializes the JSON value of the annotation; default(T) when there is none.
        /// </summary>
        public T GetAnnotation<T>(string name)
        {
            var jsonValue = GetAnnotation(name);
            return jsonValue == null ? default : ParametersSerializer.Deserialize<T>(jsonValue);
        }

        /// <summary>
        /// The copy keeps From, To and the objects its trigger and restrictions refer to, but gets
        /// its own lists, conditions, restrictions, trigger, annotations and designer settings, so
        /// it can be edited (e.g. renamed while a scheme is inlined) without touching this
        /// transition. Missing restriction and annotation lists become empty ones.
        /// </summary>
        public TransitionDefinition Clone()
        {
            var definition = base.Clone() as TransitionDefinition;
            if (definition == null)
            {
                throw new Exception("Error cloning TransitionDefinition object");
            }

            definition.Trigger = Trigger?.Clone();
            definition.Conditions = Conditions?.Select(c => c.Clone()).ToList() ?? new List<ConditionDefinition>();
            definition.Restrictions = Restrictions?.Select(r => r.Clone()).ToList() ?? new List<RestrictionDefinition>();
            definition.Annotations = Annotations?.Select(Annotation.Create).ToList() ?? new List<Annotation>();

            return definition;
        }

        /// <summary>
        /// Like Clone, but binds the copy to the objects of another scheme: From, To, the trigger's
        /// command or timer and the restrictions' actors are looked up there ordinally by name.
        /// Throws if one of them is missing.
        /// </summary>
        public TransitionDefinition Clone(List<ActorDefinition> actorDefinitions, List<CommandDefinition> commandDefinitions, List<ActivityDefinition> activityDefinitions,
            List<TimerDefinition> timerDefinitions)
        {
            var definition = Clone();

            if (From != null)
            {
                definition.From = activityDefinitions.First(a => a.Name.Equals(From.Name, StringComparison.Ordinal));
            }

            if (To != null)
            {
                definition.To = activityDefinitions.First(a => a.Name.Equals(To.Name, StringComparison.Ordinal));
            }

            definition.Trigger = Trigger?.Clone(commandDefinitions, timerDefinitions);
            definition.Restrictions = Restrictions?.Select(r => r.Clone(actorDefinitions)).ToList() ?? new List<RestrictionDefinition>();

            return definition;
        }
    }
}
