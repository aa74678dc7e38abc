using System;
using System.Collections.Generic;
using Newtonsoft.Json.Converters;

namespace RenvoVio.Workflow.Core.Model
{
    /// <summary>
    /// What fires a transition: a command, a timer, or nothing (an automatic transition).
    /// </summary>
    public class TriggerDefinition
    {
        [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(SystemStringEnumConverter<TriggerType>))]
        public TriggerType Type { get; set; }

        /// <summary>
        /// Command of a command trigger; null for the other types
        /// </summary>
        public CommandDefinition Command { get; set; }

        /// <summary>
        /// Timer of a timer trigger; null for the other types
        /// </summary>
        public TimerDefinition Timer { get; set; }

        /// <summary>
        /// Name of the command or timer the trigger refers to, null for an automatic trigger or
        /// when the referred object is not set.
        /// </summary>
        public string NameRef
        {
            get
            {
                switch (Type)
                {
                    case TriggerType.Command:
                        return Command?.Name;
                    case TriggerType.Timer:
                        return Timer?.Name;
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// A new automatic trigger on every read, so changing one transition's trigger never
        /// reaches another.
        /// </summary>
        public static TriggerDefinition Auto => new TriggerDefinition { Type = TriggerType.Auto };

        /// <summary>
        /// Parses the type name ignoring case; text that does not parse gives the default
        /// TriggerType. Command and Timer are left for the caller to set.
        /// </summary>
        public static TriggerDefinition Create(string type)
        {
            Enum.TryParse(type, true, out TriggerType triggerType);

            return new TriggerDefinition { Type = triggerType };
        }

        public static TriggerDefinition CreateCommandTrigger(CommandDefinition commandDefinition)
        {
            return new TriggerDefinition { Type = TriggerType.Command, Command = commandDefinition };
        }

        public static TriggerDefinition CreateTimerTrigger(TimerDefinition timerDefinition)
        {
            return new TriggerDefinition { Type = TriggerType.Timer, Timer = timerDefinition };
        }

        /// <summary>
        /// The copy refers to the same command and timer objects.
        /// </summary>
        internal TriggerDefinition Clone()
        {
            var definition = MemberwiseClone() as TriggerDefinition;
            if (definition == null)
            {
                throw new Exception("Error cloning TriggerDefinition object");
            }

            return definition;
        }

        /// <summary>
        /// Rebinds the command and the timer to the objects of the given lists, matched ordinally
        /// by name; throws if none matches.
        /// </summary>
        internal TriggerDefinition Clone(List<CommandDefinition> commandDefinitions, List<TimerDefinition> timerDefinitions)
        {
            var definition = Clone();

            if (Command != null)
            {
                definition.Command = commandDefinitions.Find(c => c.Name.Equals(Command.Name, StringComparison.Ordinal))
                                     ?? throw new Exception($"Command {Command.Name} not found while cloning TriggerDefinition object");
            }

            if (Timer != null)
            {
                definition.Timer = timerDefinitions.Find(t => t.Name.Equals(Timer.Name, StringComparison.Ordinal))
                                   ?? throw new Exception($"Timer {Timer.Name} not found while cloning TriggerDefinition object");
            }

            return definition;
        }
    }
}
