using System;

namespace RenvoVio.Workflow.Core.Fault
{
    /// <summary>
    /// Raised when no process instance with the given id exists. Carries only the base default message.
    /// </summary>
    public class ProcessNotFoundException : Exception
    {
    }
}
