using System;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Fault
{
    /// <summary>
    /// Conditions are matched by type and value, so both are part of the message.
    /// </summary>
    public class TransitionConditionAlreadyExistsException : Exception
    {
        public TransitionConditionAlreadyExistsException(ConditionType type, string transitionName, string conditionValue, string schemeCode) :
            base($"Condition with type '{type}' and value '{conditionValue}' already exists in transition '{transitionName}' in scheme '{schemeCode}'")
        {
        }
    }
}
