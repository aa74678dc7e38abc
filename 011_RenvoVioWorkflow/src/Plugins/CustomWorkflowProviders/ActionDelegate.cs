/*
 * Declares the signature of a synchronous action: process instance, runtime and string-keyed
 * parameters, returning nothing.
 */
using System.Collections.Generic;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Plugins.CustomWorkflowProviders
{
    public delegate void ActionDelegate(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters);
   
}
