using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Plugins.Other
{
    /// <summary>
    /// Asynchronous counterpart of Condition; the token lets the runtime cancel evaluation.
    /// </summary>
    public delegate Task<bool> ConditionAsync (ProcessInstance processInstance, WorkflowRuntime runtime , Dictionary<string, string> parameters, CancellationToken token);
}
