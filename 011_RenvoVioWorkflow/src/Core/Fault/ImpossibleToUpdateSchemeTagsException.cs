/*
 * Reports a failed tag update, putting the scheme code and the caller's reason into the message.
 */
using System;

namespace RenvoVio.Workflow.Core.Fault
{
    public class ImpossibleToUpdateSchemeTagsException: Exception
    {
        public  ImpossibleToUpdateSchemeTagsException(string schemeCode, string reason): base($"Impossible to update tags on scheme {schemeCode}. Reason: {reason}")
        {
        }
    }
}
