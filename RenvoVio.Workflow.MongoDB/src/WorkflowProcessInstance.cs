using System.Collections.Generic;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.MongoDB
{
    /// <summary>
    /// Document of "WorkflowProcessInstance": the process record (the columns of the SQL table, Id as
    /// _id) with its status and its persisted parameters embedded.
    /// </summary>
    public class WorkflowProcessInstance : WorkflowProcessInstanceEntity
    {
        /// <summary>
        /// Null until a status is first set.
        /// </summary>
        public WorkflowProcessInstanceStatus Status { get; set; }

        public List<WorkflowProcessInstancePersistence> Persistence { get; set; } = new List<WorkflowProcessInstancePersistence>();
    }
}
