using System;

namespace RenvoVio.Workflow.Core.Fault
{
    /// <summary>
    /// Raised when a transition name is already used in a scheme.
    /// </summary>
    public class TransitionAlreadyExistsException : Exception
    {
        public TransitionAlreadyExistsException(string transitionName, string schemeCode) : base($"Transition with name '{transitionName}' already exists in '{schemeCode}' scheme.")
        {
        }
    }
}
