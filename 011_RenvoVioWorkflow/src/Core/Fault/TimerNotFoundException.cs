using System;

namespace RenvoVio.Workflow.Core.Fault
{
    /// <summary>
    /// Raised when a scheme has no timer of the given name.
    /// </summary>
    public class TimerNotFoundException : Exception
    {
        public TimerNotFoundException(string timerName, string schemeCode) : base($"Timer with name '{timerName}' was not found in '{schemeCode}' scheme.")
        {
        }
    }
}
