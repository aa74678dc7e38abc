using System;

namespace RenvoVio.Workflow.Core.Fault
{
    /// <summary>
    /// Raised when a scheme has no transition of the given name.
    /// </summary>
    public class TransitionNotFoundException : Exception
    {
        public TransitionNotFoundException(string transitionName, string schemeCode) : base($"Transition with name '{transitionName}' was not found in '{schemeCode}' scheme.")
        {
        }
    }
}
