using System;

namespace RenvoVio.Workflow.Core.Fault
{
    /// <summary>
    /// Raised when an operation is started while the runtime is not running.
    /// </summary>
    public class ShutdownException : Exception
    {
        public ShutdownException() : base("The runtime is not running, so no new operation can begin.")
        {
        }
    }
}
