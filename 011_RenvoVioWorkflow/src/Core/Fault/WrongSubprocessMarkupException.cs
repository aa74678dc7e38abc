using System;

namespace RenvoVio.Workflow.Core.Fault
{
    /// <summary>
    /// Raised when the forks and merges of a scheme cannot be marked up as subprocesses. Carries only the base default message.
    /// </summary>
    public class WrongSubprocessMarkupException : Exception
    {
    }
}
