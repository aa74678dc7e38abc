using System;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Subprocess
{
    /// <summary>
    /// Selects the processes of a process tree to search: StartFrom picks the start point relative
    /// to the given process, Include the processes taken around it. When ProcessInstance is given
    /// it is used as loaded; otherwise the process is loaded by ProcessId. ActivityName, when set,
    /// replaces the current activity of the searched processes.
    /// </summary>
    public class TreeSearchFilter
    {
        public TreeSearchFilter(ProcessInstance processInstance)
        {
            ProcessInstance = processInstance ?? throw new ArgumentNullException(nameof(processInstance));
            ProcessId = processInstance.ProcessId;
        }

        public TreeSearchFilter(Guid processId)
        {
            ProcessId = processId;
        }

        public Guid ProcessId { get; }

        public ProcessInstance ProcessInstance { get; }

        public TreeSearchStart StartFrom { get; set; }

        public TreeSearchInclude Include { get; set; }

        public string ActivityName { get; set; }
    }
}
