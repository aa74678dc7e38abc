using System;
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace RenvoVio.Workflow.Core.License
{
    /// <summary>
    /// The engine's restrictions as fixed fields. A new instance holds the limits that apply
    /// without a licence key: 15 activities, 25 transitions and 5 commands a scheme, 1 scheme and
    /// 2 threads. A key's JSON overrides the fields it names.
    /// </summary>
    internal sealed class WorkflowEngineNetRestrictions : IWorkflowEngineNetRestriction
    {
        internal const int DefaultMaxNumberOfActivities = 15;
        internal const int DefaultMaxNumberOfTransitions = 25;
        internal const int DefaultMaxNumberOfSchemes = 1;
        internal const int DefaultMaxNumberOfThreads = 2;
        internal const int DefaultMaxNumberOfCommands = 5;

        [JsonProperty]
        [JsonPropertyName("MaxNumberOfActivities")]
        public int MaxNumberOfActivities { get; private set; } = DefaultMaxNumberOfActivities;

        [JsonProperty]
        [JsonPropertyName("MaxNumberOfTransitions")]
        public int MaxNumberOfTransitions { get; private set; } = DefaultMaxNumberOfTransitions;

        [JsonProperty]
        [JsonPropertyName("MaxNumberOfSchemes")]
        public int MaxNumberOfSchemes { get; private set; } = DefaultMaxNumberOfSchemes;

        [JsonProperty]
        [JsonPropertyName("MaxNumberOfThreads")]
        public int MaxNumberOfThreads { get; private set; } = DefaultMaxNumberOfThreads;

        [JsonProperty]
        [JsonPropertyName("MaxNumberOfCommands")]
        public int MaxNumberOfCommands { get; private set; } = DefaultMaxNumberOfCommands;

        /// <summary>
        /// Null means not set, as distinct from an explicit false.
        /// </summary>
        [JsonProperty]
        [JsonPropertyName("StrictCheck")]
        public bool? StrictCheck { get; private set; }

        [JsonProperty]
        [JsonPropertyName("CommunityEdition")]
        public bool? CommunityEdition { get; private set; } = false;

        /// <summary>
        /// Has no named restrictions, so every name yields default: a plugin that needs one
        /// (e.g. "Forms") is not licensed.
        /// </summary>
        public T GetRestriction<T>(string restrictionName)
        {
            var type = typeof(T);

            // The same types as CustomRestrictions accepts.
            if (type != typeof(object) && type != typeof(int) && type != typeof(string) && type != typeof(bool))
                throw new Exception("You should use only object, int, bool and string types");

            return default(T);
        }

        public object Clone()
        {
            return new WorkflowEngineNetRestrictions
            {
                MaxNumberOfActivities = MaxNumberOfActivities,
                MaxNumberOfTransitions = MaxNumberOfTransitions,
                MaxNumberOfSchemes = MaxNumberOfSchemes,
                MaxNumberOfThreads = MaxNumberOfThreads,
                MaxNumberOfCommands = MaxNumberOfCommands,
                StrictCheck = StrictCheck,
                CommunityEdition = CommunityEdition
            };
        }
    }
}
