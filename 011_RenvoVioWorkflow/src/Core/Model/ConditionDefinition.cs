using System;
using Newtonsoft.Json.Converters;

namespace RenvoVio.Workflow.Core.Model
{
    /// <summary>
    /// One condition of a transition. Always and Otherwise are markers without a body; an action
    /// condition calls a condition by name, an expression condition evaluates its text.
    /// </summary>
    public class ConditionDefinition
    {
        [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(SystemStringEnumConverter<ConditionType>))]
        public ConditionType Type { get; set; }

        /// <summary>
        /// Condition called by an action condition; null for the other types
        /// </summary>
        public ActionDefinitionReference Action { get; set; }

        /// <summary>
        /// Text of an expression condition; null for the other types
        /// </summary>
        public string Expression { get; set; }

        /// <summary>
        /// Negates the result of an action or expression condition
        /// </summary>
        public bool ConditionInversion { get; set; }

        /// <summary>
        /// Result used instead of the evaluation during pre-execution; null evaluates the condition
        /// then too.
        /// </summary>
        public bool? ResultOnPreExecution { get; set; }

        /// <summary>
        /// A new Always marker on every read, so editing one transition's condition list never
        /// reaches another.
        /// </summary>
        public static ConditionDefinition Always => new ConditionDefinition { Type = ConditionType.Always };

        /// <summary>
        /// A new Otherwise marker on every read.
        /// </summary>
        public static ConditionDefinition Otherwise => new ConditionDefinition { Type = ConditionType.Otherwise };

        public static ConditionDefinition CreateActionCondition(ActionDefinitionReference action, bool conditionInversion, bool? resultOnPreExecution = null)
        {
            return new ConditionDefinition
            {
                Type = ConditionType.Action,
                Action = action,
                ConditionInversion = conditionInversion,
                ResultOnPreExecution = resultOnPreExecution
            };
        }

        public static ConditionDefinition CreateExpressionCondition(string expression, bool conditionInversion, bool? resultOnPreExecution = null)
        {
            return new ConditionDefinition
            {
                Type = ConditionType.Expression,
                Expression = expression,
                ConditionInversion = conditionInversion,
                ResultOnPreExecution = resultOnPreExecution
            };
        }

        /// <summary>
        /// The copy gets its own action reference, so renaming the called condition in the copy
        /// leaves this condition as it is.
        /// </summary>
        internal ConditionDefinition Clone()
        {
            var definition = MemberwiseClone() as ConditionDefinition;
            if (definition == null)
            {
                throw new Exception("Error cloning ConditionDefinition object");
            }

            if (Action != null)
            {
                definition.Action = Action.Clone();
            }

            return definition;
        }
    }
}
