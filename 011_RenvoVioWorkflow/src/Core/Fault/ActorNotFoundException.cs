/*
 * Reports a missing actor, with either a caller-supplied message or one built from the actor name
 * and scheme code.
 */
using System;

namespace RenvoVio.Workflow.Core.Fault
{
    public class ActorNotFoundException: Exception
    {
        public ActorNotFoundException(string message) : base(message)
        {

        }

        public ActorNotFoundException(string actorName, string schemeCode): base($"Actor with name '{actorName}' was not found in '{schemeCode}' scheme.")
        {
           
        }
    }
}
