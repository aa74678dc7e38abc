using System;

namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// Raised after the scheme of a process has been replaced by a new version.
    /// </summary>
    public class SchemaWasChangedEventArgs : EventArgs
    {
        public SchemaWasChangedEventArgs(Guid processId)
        {
            ProcessId = processId;
        }

        public Guid ProcessId { get; }
    }
}
