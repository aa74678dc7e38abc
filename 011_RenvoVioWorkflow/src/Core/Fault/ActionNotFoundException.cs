/*
 * Raised when an action name is not found; the message quotes the action, its activity and the
 * scheme code.
 */
using System;

namespace RenvoVio.Workflow.Core.Fault
{
    public class ActionNotFoundException : Exception
    {
        public ActionNotFoundException(string actionName, string activityName, string schemeCode) : base($"Action with name '{actionName}' was not found in '{activityName}' activity '{schemeCode}' scheme.")
        {
        }
    }
}
