using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvoVio.Workflow.Core.Fault
{
    /// <summary>
    /// Raised when code actions do not compile; Errors holds the compiler messages by code action
    /// name, and the message lists them all.
    /// </summary>
    public class CodeActionsCompilationException : Exception
    {
        public CodeActionsCompilationException(string name, Dictionary<string, string> errors) :
            base($"Code actions of '{name}' were not compiled. Errors: {string.Join("; ", (errors ?? new Dictionary<string, string>()).Select(e => $"{e.Key}: {e.Value}"))}")
        {
            Errors = errors ?? new Dictionary<string, string>();
        }

        /// <summary>
        /// Compiler messages by code action name, one message a line
        /// </summary>
        public Dictionary<string, string> Errors { get; }
    }
}
