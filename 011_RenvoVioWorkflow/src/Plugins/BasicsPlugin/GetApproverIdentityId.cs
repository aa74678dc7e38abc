using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Plugins.BasicsPlugin
{
    /// <summary>
    /// Host mapping of a user listed for approval (e.g. a login) to the identity id stored in the
    /// Approvers parameter.
    /// </summary>
    public delegate Task<string> GetApproverIdentityId(ProcessInstance processInstance, WorkflowRuntime runtime, string user);
}
