using System;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// Raised when the current activity of a process changes. The names are taken from the
    /// instance when the event is created, so later changes to the instance do not alter them.
    /// </summary>
    public class ProcessActivityChangedEventArgs : EventArgs
    {
        /// <param name="processInstance">The process whose activity changed</param>
        /// <param name="transitionalProcessWasCompleted">True when the chain of transitions has
        /// ended and the process has settled in its current activity</param>
        public ProcessActivityChangedEventArgs(ProcessInstance processInstance, bool transitionalProcessWasCompleted)
        {
            ProcessInstance = processInstance ?? throw new ArgumentNullException(nameof(processInstance));
            ProcessId = processInstance.ProcessId;
            SchemeCode = processInstance.SchemeCode;
            CurrentActivityName = processInstance.CurrentActivityName;
            PreviousActivityName = processInstance.PreviousActivityName;
            IsSubprocess = processInstance.IsSubprocess;
            TransitionalProcessWasCompleted = transitionalProcessWasCompleted;
        }

        public Guid ProcessId { get; }

        public ProcessInstance ProcessInstance { get; }

        public string SchemeCode { get; }

        public string CurrentActivityName { get; }

        public string PreviousActivityName { get; }

        public bool TransitionalProcessWasCompleted { get; }

        public bool IsSubprocess { get; }
    }
}
