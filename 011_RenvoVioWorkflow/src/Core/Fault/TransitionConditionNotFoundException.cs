using System;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Fault
{
    /// <summary>
    /// Raised when a transition has no condition of the given type and value.
    /// </summary>
    public class TransitionConditionNotFoundException : Exception
    {
        public TransitionConditionNotFoundException(ConditionType type, string transitionName, string conditionValue, string schemeCode) :
            base($"Condition with type '{type}' and value '{conditionValue}' is not found in transition '{transitionName}' in scheme '{schemeCode}'")
        {
        }
    }
}
