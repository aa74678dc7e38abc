using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Converters;

namespace RenvoVio.Workflow.Core.Model
{
    /// <summary>
    /// Reaction of an activity to the exceptions listed in Exceptions (full type names).
    /// </summary>
    public class ActivityExceptionsHandler
    {
        /// <summary>
        /// Full names of the exception types the handler reacts to
        /// </summary>
        public List<string> Exceptions { get; set; } = new List<string>();

        [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(SystemStringEnumConverter<ActivityExceptionsHandlerType>))]
        public ActivityExceptionsHandlerType Type { get; set; }

        /// <summary>
        /// Activity or state to set; used by the SetActivity and SetState types
        /// </summary>
        public string NameForSet { get; set; }

        /// <summary>
        /// Number of retries; used by the Retry type
        /// </summary>
        public int RetryCount { get; set; }

        /// <summary>
        /// Handlers of an activity are tried in ascending Order
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// The copy gets its own list of exception names.
        /// </summary>
        public ActivityExceptionsHandler Clone()
        {
            var handler = MemberwiseClone() as ActivityExceptionsHandler;
            if (handler == null)
            {
                throw new Exception("Error cloning ActivityExceptionsHandler object");
            }

            handler.Exceptions = Exceptions?.ToList();

            return handler;
        }
    }
}
