using System;

namespace RenvoVio.Workflow.Core.Fault
{
    /// <summary>
    /// Raised when a transition has no restriction for the given actor.
    /// </summary>
    public class TransitionRestrictionNotFoundException : Exception
    {
        public TransitionRestrictionNotFoundException(string transitionName, string actorName, string schemeCode) :
            base($"Restriction for actor '{actorName}' is not found in transition '{transitionName}' in scheme '{schemeCode}'")
        {
        }
    }
}
