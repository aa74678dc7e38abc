/*
 * Returns the form names stored for the request's tenant, read through the runtime's persistence
 * provider cast to IFormDataProvider. The tenant id is the only part of the request that is used.
 */
using RenvoVio.Workflow.Core.Designer;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Plugins.FormsPlugin.DesignerActions
{
    internal class GetFormNamesDesignerAction : IDesignerAction
    {
        private readonly WorkflowRuntime _workflowRuntime;
        internal GetFormNamesDesignerAction(WorkflowRuntime workflowRuntime)
        {
            _workflowRuntime = workflowRuntime;
        }
        public async Task<object> ExecuteDesignerApi(DesignerRequest designerRequest)
        {
            return await ((IFormDataProvider)_workflowRuntime.PersistenceProvider).GetFormNamesAsync(designerRequest.TenantId);
        }
    }
}
