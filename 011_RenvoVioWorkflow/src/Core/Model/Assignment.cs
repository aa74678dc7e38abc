using System;
using System.Collections.Generic;

namespace RenvoVio.Workflow.Core.Model
{
    /// <summary>
    /// A stored assignment of a process. A soft-deleted assignment stays stored with IsDeleted
    /// set.
    /// </summary>
    public class Assignment
    {
        public Guid AssignmentId { get; set; }

        public Guid ProcessId { get; set; }

        public string AssignmentCode { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Free status text, such as "Created", "In Progress" or "Completed".
        /// </summary>
        public string StatusState { get; set; }

        /// <summary>
        /// Identity id of the user who has to do the work.
        /// </summary>
        public string Executor { get; set; }

        /// <summary>
        /// Identity ids of the users who may follow the assignment.
        /// </summary>
        public List<string> Observers { get; set; }

        public List<string> Tags { get; set; }

        public bool IsActive { get; set; }

        public bool IsDeleted { get; set; }

        public DateTime? DeadlineToStart { get; set; }

        public DateTime? DeadlineToComplete { get; set; }
    }
}
