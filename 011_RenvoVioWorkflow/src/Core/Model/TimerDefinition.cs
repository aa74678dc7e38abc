/*
 * Describes a named timer by its type, a value string and a NotOverrideIfExists flag, with the
 * type written as the enum's name in JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using RenvoVio.Workflow.Core.Designer;
using System;
using System.Text.Json.Serialization;

namespace RenvoVio.Workflow.Core.Model
{
    public sealed class TimerDefinition : BaseDefinition
    {
        [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(SystemStringEnumConverter<TimerType>))]
        public TimerType Type { get; set; }
        public string Value { get; set; }
        public bool NotOverrideIfExists { get; set; }

        internal static TimerDefinition Create(string name, string type, string value, string notOverrideIfExists)
        {
            // Both parses are lenient: an unrecognized type becomes default(TimerType), and any
            // flag text other than true or false in any case gives false.
            Enum.TryParse(type, true, out TimerType timerType);
            bool.TryParse(notOverrideIfExists, out var result);

            return new TimerDefinition { Name = name, Type = timerType, Value = value, NotOverrideIfExists = result };
        }

        public TimerDefinition Clone()
        {
            // Copies through BaseDefinition.Clone and casts with as, which yields null if that
            // copy is not a TimerDefinition.
            return base.Clone() as TimerDefinition;
        }
    }
}
