/*
 * Builds a flat, serializable copy of an engine ProcessInstance. Create copies the instance's
 * identity, position, tenant and non-system parameters. It can also attach a status, a transition
 * list, server history and a subprocess tree; any of these the caller leaves out stays null.
 */
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Subprocess;

namespace RenvoVio.WorkflowServer.Model
{
    /// <summary>
    /// A serializable snapshot of a process instance, sent to callback servers and the admin panel.
    /// </summary>
    public class WorkflowProcessInstance
    {
        /// <summary>
        /// Set from the instance's ProcessId.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// The ProcessStatus id; null when the status was not given.
        /// </summary>
        public byte? InstanceStatus { get; set; }

        /// <summary>
        /// The current activity; StateName below holds the current state.
        /// </summary>
        public string ActivityName { get; set; }

        public string SchemeCode { get; set; }

        public Guid? SchemeId { get; set; }

        public Guid? ParentProcessId { get; set; }

        public Guid? RootProcessId { get; set; }

        public string StateName { get; set; }

        public string TenantId { get; set; }

        public bool IsDeterminingParametersChanged { get; set; }

        public Dictionary<string, object> ProcessParameters { get; set; } = new Dictionary<string, object>();

        public List<ProcessHistoryItem> Transitions { get; set; }

        public List<WorkflowServerProcessHistoryItem> History { get; set; }

        public ProcessInstancesTree SubProcesses { get; set; }

        /// <summary>
        /// Copies the instance; as in the admin panel's instance view, system parameters are left out.
        /// </summary>
        public static WorkflowProcessInstance Create(ProcessInstance pi, List<ProcessHistoryItem> transitions = null,
            List<WorkflowServerProcessHistoryItem> history = null, ProcessStatus status = null,
            ProcessInstancesTree subProcesses = null)
        {
            // A new dictionary, so the snapshot does not share the instance's parameter
            // collection.
            var processParams = new Dictionary<string, object>();
            // Parameters whose Purpose is System are skipped; parameters with any other purpose
            // are copied.
            foreach (var param in pi.ProcessParameters.Where(p => p.Purpose != ParameterPurpose.System))
            {
                // Indexer assignment instead of Add: if two parameters share a name, the later one
                // overwrites the earlier instead of throwing.
                processParams[param.Name] = param.GetDynamicValue();
            }

            // status?.Id leaves InstanceStatus null when no status is passed.
            // IsDeterminingParametersChanged is always false here, and Transitions, History and
            // SubProcesses are null unless given.
            return new WorkflowProcessInstance
            {
                Id = pi.ProcessId,
                InstanceStatus = status?.Id,
                ActivityName = pi.CurrentActivityName,
                SchemeCode = pi.SchemeCode,
                SchemeId = pi.SchemeId,
                ParentProcessId = pi.ParentProcessId,
                RootProcessId = pi.RootProcessId,
                StateName = pi.CurrentState,
                TenantId = pi.TenantId,
                IsDeterminingParametersChanged = false,
                ProcessParameters = processParams,
                Transitions = transitions,
                History = history,
                SubProcesses = subProcesses
            };
        }
    }
}
