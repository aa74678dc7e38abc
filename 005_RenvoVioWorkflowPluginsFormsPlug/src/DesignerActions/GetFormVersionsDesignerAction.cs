/*
 * Returns the stored versions of one named form for the request's tenant. It passes the required
 * formName field to the persistence provider cast to IFormDataProvider.
 */
using RenvoVio.Workflow.Core.Designer;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using System;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Plugins.FormsPlugin.DesignerActions
{
    internal class GetFormVersionsDesignerAction : IDesignerAction
    {
        private readonly WorkflowRuntime _workflowRuntime;
        internal GetFormVersionsDesignerAction(WorkflowRuntime workflowRuntime)
        {
            _workflowRuntime = workflowRuntime;
        }
        public async Task<object> ExecuteDesignerApi(DesignerRequest designerRequest)
        {
            // Only a null formName throws ArgumentException, so an empty string is passed on to
            // the provider unchanged.
            var formName = designerRequest.Form["formName"] ?? throw new ArgumentException("Parameter 'formName' not set");
            return await ((IFormDataProvider)_workflowRuntime.PersistenceProvider).GetFormVersionsAsync(formName, designerRequest.TenantId);
        }
    }
}
