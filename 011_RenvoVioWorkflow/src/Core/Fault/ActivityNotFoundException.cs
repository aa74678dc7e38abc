/*
 * Reports a missing activity in one of three ways: a caller-supplied message, a message built from
 * name and scheme, or one built from state and scheme.
 */
using System;

namespace RenvoVio.Workflow.Core.Fault
{
    public class ActivityNotFoundException: Exception
    {
        public ActivityNotFoundException(string message) : base(message)
        {

        }

        public ActivityNotFoundException(string activityName, string schemeCode): base($"Activity with name '{activityName}' was not found in '{schemeCode}' scheme.")
        {
           
        }

        /// <summary>
        /// The isForSetState clause is inserted only when the flag has a value, so a null flag
        /// leaves it out.
        /// </summary>
        public ActivityNotFoundException(string stateName, bool? isForSetState, string schemeCode)
            : base($"Activity with state '{stateName}' {(isForSetState.HasValue ? $"and isForSetState '{isForSetState}'" : string.Empty)} was not found in '{schemeCode}' scheme.")
        {

        }
    }
}
