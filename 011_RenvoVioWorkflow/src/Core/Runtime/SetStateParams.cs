using System;

namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// Identifies the process and the state it has to be moved to.
    /// </summary>
    public class SetStateParams
    {
        public SetStateParams(Guid processId, string stateName)
        {
            ProcessId = processId;
            StateName = stateName;
        }

        public Guid ProcessId { get; }

        public string StateName { get; }
    }
}
