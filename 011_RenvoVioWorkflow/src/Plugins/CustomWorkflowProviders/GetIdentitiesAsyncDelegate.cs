/*
 * Asynchronous callback signature returning identity strings for a process instance, runtime, rule
 * name and parameter, with cancellation support.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Plugins.CustomWorkflowProviders 
{
    public delegate Task<IEnumerable<string>> GetIdentitiesAsyncDelegate(RenvoVio.Workflow.Core.Model.ProcessInstance processInstance, RenvoVio.Workflow.Core.Runtime.WorkflowRuntime runtime, string ruleName, string parameter, CancellationToken token);
}
