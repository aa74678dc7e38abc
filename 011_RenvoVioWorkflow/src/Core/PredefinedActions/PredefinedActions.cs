/*
 * Inspects or deletes a process's child instances. It loads the whole instance tree from the root
 * process and then finds the node of the current process. Each sync variant blocks on the Result
 * of its async counterpart.
 */
using System.Linq;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Subprocess;

namespace RenvoVio.Workflow.Core.PredefinedActions;

public static class PredefinedActions
{
    public static async Task<bool> CheckAllSubprocessesCompletedAsync(
        ProcessInstance processInstance,
        WorkflowRuntime runtime)
    {
        var processInstancesTree = await runtime
            .GetProcessInstancesTreeAsync(processInstance.RootProcessId)
            .ConfigureAwait(false);

        // This becomes null if no tree came back or the node for this process isn't in it.
        processInstancesTree = processInstancesTree?.GetNodeById(processInstance.ProcessId);
        // Returns true when the node is missing or has no children, and false only when at least
        // one child exists.
        return !(processInstancesTree?.Children.Any() ?? false);
    }

    public static bool CheckAllSubprocessesCompleted(ProcessInstance processInstance, WorkflowRuntime runtime)
    {
        // Result blocks the calling thread, and any failure surfaces wrapped in an
        // AggregateException.
        return CheckAllSubprocessesCompletedAsync(processInstance, runtime).Result;
    }

    public static bool CheckAllSubprocessesAndParentProcessCompleted(
        ProcessInstance processInstance,
        WorkflowRuntime runtime)
    {
        return CheckAllSubprocessesAndParentProcessCompletedAsync(processInstance, runtime).Result;
    }

    public static async Task<bool> CheckAllSubprocessesAndParentProcessCompletedAsync(
        ProcessInstance processInstance,
        WorkflowRuntime runtime)
    {
        // This holds only when the executed transition started at the current activity.
        var result = processInstance.ExecutedTransition.From.Name == processInstance.CurrentActivityName;
        // Because && short-circuits, the tree is never loaded when the transition check fails.
        return result && await CheckAllSubprocessesCompletedAsync(processInstance, runtime).ConfigureAwait(false);
    }

    public static async Task<int> DeleteAllSubprocessesAsync(ProcessInstance processInstance, WorkflowRuntime runtime)
    {
        var processInstancesTree = await runtime
            .GetProcessInstancesTreeAsync(processInstance.RootProcessId)
            .ConfigureAwait(false);

        processInstancesTree = processInstancesTree?.GetNodeById(processInstance.ProcessId);
        // The children are materialized once, so the loop and the returned count use the same
        // list.
        var processInstances = processInstancesTree?.Children.ToList();

        if (processInstances is not null)
        {
            foreach (var processInstanceToDelete in processInstances)
            {
                // Only direct children of the node are passed, one at a time. If a deletion
                // throws, the exception propagates and the later children are not attempted.
                await runtime.DeleteInstanceAsync(processInstanceToDelete.Id).ConfigureAwait(false);
            }
        }

        // Returns 0 when the node wasn't found, otherwise the number of direct children.
        return processInstances?.Count ?? 0;
    }

    public static int DeleteAllSubprocesses(ProcessInstance processInstance, WorkflowRuntime runtime)
    {
        return DeleteAllSubprocessesAsync(processInstance, runtime).Result;
    }
}
