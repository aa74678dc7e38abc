using System;
using System.Collections.Generic;

namespace RenvoVio.Workflow.Core.Fault
{
    /// <summary>
    /// Raised when a build step fails; the errors of that step are joined into the message.
    /// </summary>
    public class ProcessSchemeBuildException : Exception
    {
        public ProcessSchemeBuildException(string schemeCode, List<string> errors, string buildStepName) :
            base($"Build of '{schemeCode}' scheme failed at '{buildStepName}' build step. Errors: {string.Join("; ", errors)}")
        {
        }
    }
}
