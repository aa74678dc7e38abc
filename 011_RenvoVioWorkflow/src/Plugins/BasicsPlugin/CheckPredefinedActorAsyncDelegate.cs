using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Plugins.BasicsPlugin
{
    /// <summary>
    /// Host check of the Predefined rule: whether the identity is the actor the parameter names.
    /// </summary>
    public delegate Task<bool> CheckPredefinedActorAsyncDelegate(ProcessInstance processInstance, WorkflowRuntime runtime, string parameter, string identityId);
}
