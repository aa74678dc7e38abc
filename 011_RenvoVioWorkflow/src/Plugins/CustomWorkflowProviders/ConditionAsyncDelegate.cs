using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Plugins.CustomWorkflowProviders
{
    /// <summary>
    /// Asynchronous counterpart of ConditionDelegate; the token lets the runtime cancel evaluation.
    /// </summary>
    public delegate Task<bool> ConditionAsyncDelegate(ProcessInstance processInstance, WorkflowRuntime runtime , Dictionary<string, string> parameters, CancellationToken token);
}
