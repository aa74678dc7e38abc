using System;

namespace RenvoVio.Workflow.Core.Fault
{
    /// <summary>
    /// Wraps an execution error; the flag tells callers whether the process status was already set, so they do not reset it.
    /// </summary>
    public class ProcessExecutionException : Exception
    {
        public ProcessExecutionException(string message, Exception innerException, bool statusWasCorrectlySet) : base(message, innerException)
        {
            ProcessStatusWasCorrectlySet = statusWasCorrectlySet;
        }

        public bool ProcessStatusWasCorrectlySet { get; }
    }
}
