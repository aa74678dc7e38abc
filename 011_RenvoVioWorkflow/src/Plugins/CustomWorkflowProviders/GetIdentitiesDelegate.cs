/*
 * Synchronous callback signature returning identity strings for a process instance, runtime, rule
 * name and parameter, without a cancellation token.
 */
using System.Collections.Generic;

namespace RenvoVio.Workflow.Plugins.CustomWorkflowProviders 
{
    public delegate IEnumerable<string> GetIdentitiesDelegate(RenvoVio.Workflow.Core.Model.ProcessInstance processInstance, RenvoVio.Workflow.Core.Runtime.WorkflowRuntime runtime, string ruleName, string parameter);
}
