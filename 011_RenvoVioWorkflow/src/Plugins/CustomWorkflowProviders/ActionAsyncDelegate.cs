using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Plugins.CustomWorkflowProviders
{
    /// <summary>
    /// Asynchronous counterpart of ActionDelegate; the token lets the runtime cancel the returned task.
    /// </summary>
    public delegate Task ActionAsyncDelegate(ProcessInstance processInstance, WorkflowRuntime runtime,
        Dictionary<string, string> parameters, 
        CancellationToken token);
}
