using System;

namespace RenvoVio.Workflow.Core.Fault
{
    /// <summary>
    /// Raised when a process has no status record. Carries only the base default message.
    /// </summary>
    public class StatusNotDefinedException : Exception
    {
    }
}
