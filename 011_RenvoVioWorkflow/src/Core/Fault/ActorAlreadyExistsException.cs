/*
 * Reports a duplicate actor name, quoting the actor name and the scheme code in the message.
 */
using System;

namespace RenvoVio.Workflow.Core.Fault
{
    public class ActorAlreadyExistsException : Exception
    {
        public ActorAlreadyExistsException(string actorName, string schemeCode) : base($"Actor with name '{actorName}' already exists in '{schemeCode}' scheme.")
        {
        }
    }
}
