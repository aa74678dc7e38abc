using System;

namespace RenvoVio.Workflow.Core.Fault
{
    /// <summary>
    /// Raised when a runtime is still not restored after all wait attempts.
    /// </summary>
    public class RestoreWaitAttemptsExceedException : Exception
    {
        public RestoreWaitAttemptsExceedException() : base("Restore wait attempts count exceeded.")
        {
        }
    }
}
