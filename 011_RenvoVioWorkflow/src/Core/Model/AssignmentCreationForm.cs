using System;
using System.Collections.Generic;

namespace RenvoVio.Workflow.Core.Model
{
    /// <summary>
    /// The data of a new assignment. The process it belongs to and its initial status are set by
    /// the one who stores it.
    /// </summary>
    public class AssignmentCreationForm
    {
        public Guid Id { get; set; }

        public string AssignmentCode { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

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

        public DateTime? DeadlineToStart { get; set; }

        public DateTime? DeadlineToComplete { get; set; }
    }
}
