/*
 * Records one scheduled timer for a process, tied to its root process and its next due time.
 */
using System;

namespace RenvoVio.Workflow.Core.Model
{
    public class WorkflowTimer
    {
        public Guid TimerId { get; set; }

        public string Name { get; set; }

        public Guid ProcessId { get; set; }

        public Guid RootProcessId { get; set; }

        public DateTime NextExecutionDateTime { get; set; }
    }
}
