using System;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Fault
{
    /// <summary>
    /// Raised when an activity of the given name exists but has another type than the one requested.
    /// </summary>
    public class WrongActivityTypeException : Exception
    {
        public WrongActivityTypeException(string activityName, string schemeCode, ActivityType activityType) : base($"Activity with name '{activityName}' in '{schemeCode}' scheme is not of '{activityType}' type.")
        {
        }
    }
}
