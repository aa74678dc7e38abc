using System;

namespace RenvoVio.Workflow.MongoDB
{
    /// <summary>
    /// The status of a process, embedded in its document as "Status".
    /// </summary>
    public class WorkflowProcessInstanceStatus
    {
        /// <summary>
        /// ProcessStatus.Id.
        /// </summary>
        public byte Status { get; set; }

        /// <summary>
        /// Changed with every status change, so that a change made meanwhile is seen.
        /// </summary>
        public Guid Lock { get; set; }

        public string RuntimeId { get; set; }

        public DateTime SetTime { get; set; }
    }
}
