/*
 * Reports a duplicate activity name, quoting the activity name and the scheme code in the message.
 */
using System;

namespace RenvoVio.Workflow.Core.Fault
{
    public class ActivityAlreadyExistsException : Exception
    {
        public ActivityAlreadyExistsException(string activityName, string schemeCode) : base($"Activity with name '{activityName}' already exists in '{schemeCode}' scheme.")
        {
        }
    }
}
