using System;

namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// A timer registered for a process and the time it is due.
    /// </summary>
    public class ProcessTimer
    {
        public string Name { get; set; }

        public DateTime NextExecutionDateTime { get; set; }
    }
}
