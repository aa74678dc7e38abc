using System;

namespace RenvoVio.Workflow.Core.Fault
{
    /// <summary>
    /// An actor has at most one restriction per transition.
    /// </summary>
    public class TransitionRestrictionAlreadyExistsException : Exception
    {
        public TransitionRestrictionAlreadyExistsException(string transitionName, string actorName, string schemeCode) :
            base($"Restriction for actor '{actorName}' already exists in transition '{transitionName}' in scheme '{schemeCode}'")
        {
        }
    }
}
