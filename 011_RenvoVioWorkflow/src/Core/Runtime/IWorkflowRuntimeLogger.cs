using System;
using System.Collections.Generic;

namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// Writes to the runtime's logger when one is configured, and does nothing otherwise.
    /// </summary>
    public interface IWorkflowRuntimeLogger
    {
        void LogDebugIfLoggerExists(string message, Dictionary<string, string> parameters);

        void LogInfoIfLoggerExists(string message, Dictionary<string, string> parameters);

        void LogExceptionIfLoggerExists(Exception exception, string message, Dictionary<string, string> parameters);
    }
}
