using System;

namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// Raised when the runtime starts. IsColdStart is true when it was started by ColdStartAsync
    /// rather than by a regular start.
    /// </summary>
    public class RuntimeStartEventArgs : EventArgs
    {
        public RuntimeStartEventArgs(bool isColdStart)
        {
            IsColdStart = isColdStart;
        }

        public bool IsColdStart { get; }
    }
}
