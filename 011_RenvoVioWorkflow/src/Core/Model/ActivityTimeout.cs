using System;
using Newtonsoft.Json.Converters;

namespace RenvoVio.Workflow.Core.Model
{
    /// <summary>
    /// Execution or idle timeout of an activity: what happens when Timer runs out.
    /// </summary>
    public class ActivityTimeout
    {
        [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(SystemStringEnumConverter<ActivityTimeoutType>))]
        public ActivityTimeoutType Type { get; set; }

        /// <summary>
        /// Interval in the timer syntax of the engine, e.g. "1d2h30m"
        /// </summary>
        public string Timer { get; set; }

        /// <summary>
        /// Activity or state to set; used by the SetActivity and SetState types
        /// </summary>
        public string NameForSet { get; set; }

        /// <summary>
        /// Number of retries; used by the Retry type
        /// </summary>
        public int RetryCount { get; set; }

        public ActivityTimeout Clone()
        {
            var timeout = MemberwiseClone() as ActivityTimeout;
            if (timeout == null)
            {
                throw new Exception("Error cloning ActivityTimeout object");
            }

            return timeout;
        }
    }
}
