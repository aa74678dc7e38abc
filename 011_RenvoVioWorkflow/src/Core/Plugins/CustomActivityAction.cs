/*
 * Async and sync signatures for custom activity actions; both receive the runtime, the process
 * instance and string parameters, and only the async one gets a CancellationToken.
 */
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Core.Plugins
{
    public delegate Task CustomActivityAsyncAction(WorkflowRuntime runtime, ProcessInstance processInstance, Dictionary<string, string> parameters,CancellationToken token);

    public delegate void CustomActivitySyncAction(WorkflowRuntime runtime, ProcessInstance processInstance, Dictionary<string, string> parameters);
}
