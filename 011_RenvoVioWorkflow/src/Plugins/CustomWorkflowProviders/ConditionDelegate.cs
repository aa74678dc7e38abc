/*
 * Declares the signature of a condition check: the same three arguments as ActionDelegate,
 * returning a bool.
 */
using System.Collections.Generic;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Plugins.CustomWorkflowProviders
{
    public delegate bool ConditionDelegate(ProcessInstance processInstance,
    WorkflowRuntime runtime,  Dictionary<string, string> parameters);
}
