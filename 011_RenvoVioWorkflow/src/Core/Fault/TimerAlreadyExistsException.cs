using System;

namespace RenvoVio.Workflow.Core.Fault
{
    /// <summary>
    /// Raised when a timer name is already used in a scheme.
    /// </summary>
    public class TimerAlreadyExistsException : Exception
    {
        public TimerAlreadyExistsException(string timerName, string schemeCode) : base($"Timer with name '{timerName}' already exists in '{schemeCode}' scheme.")
        {
        }
    }
}
