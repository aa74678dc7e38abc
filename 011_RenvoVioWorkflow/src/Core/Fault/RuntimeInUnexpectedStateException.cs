using System;

namespace RenvoVio.Workflow.Core.Fault
{
    /// <summary>
    /// Raised when a runtime waiting to be restored gets a status other than Restore or Dead.
    /// </summary>
    public class RuntimeInUnexpectedStateException : Exception
    {
        public RuntimeInUnexpectedStateException() : base("The runtime is in unexpected status during wait restore.")
        {
        }
    }
}
