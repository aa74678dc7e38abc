/*
 * Event data holding the error dictionary passed to the constructor; Errors exposes that same
 * instance, not a copy.
 */
using System;
using System.Collections.Generic;

namespace RenvoVio.Workflow.Core.Runtime
{
    public class CodeActionsCompiledEventArgs : EventArgs
    {
        public  Dictionary<string, string> Errors { get; }
        public CodeActionsCompiledEventArgs(Dictionary<string, string> errors)
        {
            Errors = errors;
        }
    }
}
