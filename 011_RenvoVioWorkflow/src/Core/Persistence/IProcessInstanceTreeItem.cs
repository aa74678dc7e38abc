/*
 * One node of a process instance tree: ParentProcessId is nullable, while RootProcessId is not.
 */
using System;

namespace RenvoVio.Workflow.Core.Persistence
{
    public interface IProcessInstanceTreeItem
    {
        Guid Id { get; set; }
        Guid? ParentProcessId { get; set; }
        Guid RootProcessId { get; set; }
        string SubprocessName { get; set; }

        string StartingTransition { get; set; }
    }
}
