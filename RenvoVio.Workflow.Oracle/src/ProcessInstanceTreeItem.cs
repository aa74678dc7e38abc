using System;
using RenvoVio.Workflow.Core.Persistence;

namespace RenvoVio.Workflow.Oracle
{
    /// <summary>
    /// One process of a tree as read from WorkflowProcessInstance.
    /// </summary>
    public sealed class ProcessInstanceTreeItem : IProcessInstanceTreeItem
    {
        public Guid Id { get; set; }

        public Guid? ParentProcessId { get; set; }

        public Guid RootProcessId { get; set; }

        public string SubprocessName { get; set; }

        public string StartingTransition { get; set; }
    }
}
