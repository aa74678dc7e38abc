namespace RenvoVio.Workflow.Plugins.CustomWorkflowProviders 
{
    /// <summary>
    /// Decides whether the identity may run a step under the named rule, with its parameter, for
    /// one process instance.
    /// </summary>
    public delegate bool CheckDelegate(RenvoVio.Workflow.Core.Model.ProcessInstance processInstance, RenvoVio.Workflow.Core.Runtime.WorkflowRuntime runtime, string identityId, string ruleName, string parameter);
}
