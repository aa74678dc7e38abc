using System;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;

namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// Raised after the status of a process has changed. ProcessInstance and SchemeCode are filled
    /// by the code raising the event when the instance is at hand.
    /// </summary>
    public class ProcessStatusChangedEventArgs : EventArgs
    {
        public ProcessStatusChangedEventArgs(Guid processId, bool isSubprocess, ProcessStatus oldStatus, ProcessStatus newStatus)
        {
            ProcessId = processId;
            IsSubprocess = isSubprocess;
            OldStatus = oldStatus;
            NewStatus = newStatus;
        }

        public Guid ProcessId { get; }

        public bool IsSubprocess { get; }

        public ProcessStatus OldStatus { get; }

        public ProcessStatus NewStatus { get; }

        public ProcessInstance ProcessInstance { get; set; }

        public string SchemeCode { get; set; }
    }
}
