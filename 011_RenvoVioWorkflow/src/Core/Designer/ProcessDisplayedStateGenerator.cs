/*
 * Builds the designer's view state for a process and its subprocess tree. For each process it
 * loads the first page of history, the total history count, the timers and the filled parameters.
 * The root's state is then widened into a tree state. Each subprocess found below the root is
 * visited breadth-first, loaded the same way, and added to that tree state.
 */
using System.Collections.Immutable;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Fault;

namespace RenvoVio.Workflow.Core.Designer
{
    public static class ProcessDisplayedStateGenerator
    {
        public static async Task<ProcessTreeDisplayedState> GenerateAsync(Runtime.WorkflowRuntime runtime, System.Guid processId)
        {
            var processInstance = await runtime.GetProcessInstanceAndFillProcessParametersAsync(processId).ConfigureAwait(false);
            return await GenerateAsync(runtime, processInstance).ConfigureAwait(false);
        }

        public static async Task<ProcessTreeDisplayedState> GenerateAsync(Runtime.WorkflowRuntime runtime, Model.ProcessInstance processInstance)
        {
            var rootState = (await GenerateInternalAsync(runtime, processInstance).ConfigureAwait(false)).ToProcessAndSubprocessesDisplayedState();
            var processInstanceTree = await runtime.GetProcessInstancesTreeAsync(processInstance).ConfigureAwait(false);
            // Narrows the tree to the node for this process. If either lookup yields null, the
            // root state is returned with no subprocesses.
            processInstanceTree = processInstanceTree?.GetNodeById(processInstance.ProcessId, true);
            if (processInstanceTree == null)
                return rootState;

            // Breadth-first order means shallower subprocesses are added before deeper ones.
            var subprocesses = processInstanceTree.BreadthFirstTraversal(false, t => t.Name);

            foreach (var subprocess in subprocesses)
            {
                Model.ProcessInstance subprocessInstance;
                try
                {
                    subprocessInstance = await runtime.GetProcessInstanceAndFillProcessParametersAsync(subprocess.Id).ConfigureAwait(false);
                }
                catch (ProcessNotFoundException)
                {
                    // A node whose instance can't be loaded is skipped, so the rest of the tree is
                    // still shown.
                    continue;
                }

                var subprocessState = await GenerateInternalAsync(runtime, subprocessInstance).ConfigureAwait(false);
                rootState.AddSubprocess(subprocessInstance, subprocessState);
            }

            return rootState;
        }

        private static async Task<ProcessDisplayedState> GenerateInternalAsync(
            Runtime.WorkflowRuntime runtime,
            Model.ProcessInstance processInstance)
        {
            var pageSize = runtime.Settings.DesignerProcessHistoryPageSize;
            var count = await runtime.GetProcessHistoryCountAsync(processInstance.ProcessId).ConfigureAwait(false);
            // The division is done in double so a partial page counts. For example, 45 items with
            // a page size of 20 give 2.25, rounded up to 3 pages. A count of 0 gives 0, which is
            // raised to 1 below.
            var lastPage = (int)System.Math.Ceiling(count / (double)pageSize);
            if (lastPage < 1)
                lastPage = 1;

            // Only page 1 is fetched here; LastPage tells the designer how many pages it may
            // request.
            var history = await runtime.GetProcessHistoryAsync(processInstance.ProcessId, new Persistence.Paging(1, pageSize)).ConfigureAwait(false);

            var timers = await runtime.GetProcessTimersAsync(processInstance.ProcessId).ConfigureAwait(false);

            // Null history or timers become empty lists, so consumers never receive null
            // collections.
            return new ProcessDisplayedState
            {
                LastPage = lastPage,
                ProcessId = processInstance.ProcessId,
                ProcessHistory = history?.ToImmutableList() ?? System.Collections.Immutable.ImmutableList<Runtime.ProcessHistoryItem>.Empty,
                ProcessParameters = processInstance.ProcessParameters.ToImmutableList(),
                ProcessTimers = timers?.ToImmutableList() ?? System.Collections.Immutable.ImmutableList<Runtime.ProcessTimer>.Empty,
                ProcessHistoryCount = count
            };
        }
    }
}
