using System.Collections.Generic;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Plugins.BasicsPlugin
{
    /// <summary>
    /// Host lookup of the identities of the Predefined rule for the actor the parameter names.
    /// </summary>
    public delegate Task<IEnumerable<string>> GetPredefinedIdentitiesAsyncDelegate(ProcessInstance processInstance, WorkflowRuntime runtime, string parameter);
}
