using System.Threading;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Plugins.CustomWorkflowProviders 
{
    /// <summary>
    /// Async form of the rule check; the token lets the caller cancel a slow check.
    /// </summary>
    public delegate Task<bool> CheckAsyncDelegate(RenvoVio.Workflow.Core.Model.ProcessInstance processInstance, RenvoVio.Workflow.Core.Runtime.WorkflowRuntime runtime, string identityId, string ruleName, string parameter, CancellationToken token);
}
