/*
 * Deletes one stored version of a form for the request's tenant. It reads formName and formVersion
 * from the request form and parses the version as an integer. It then hands both values to the
 * runtime's persistence provider, cast to IFormDataProvider, and returns true once the deletion
 * has been awaited.
 */
using RenvoVio.Workflow.Core.Designer;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using System;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Plugins.FormsPlugin.DesignerActions
{
    public class DeleteFormVersionDesignerAction : IDesignerAction
    {
        private readonly WorkflowRuntime _workflowRuntime;
        public DeleteFormVersionDesignerAction(WorkflowRuntime workflowRuntime)
        {
            _workflowRuntime = workflowRuntime;
        }
        public async Task<object> ExecuteDesignerApi(DesignerRequest designerRequest)
        {
            var formName = designerRequest.Form["formName"] ?? throw new ArgumentException("Parameter 'formName' not set");
            var formVersion = designerRequest.Form["formVersion"] ?? throw new ArgumentException("Parameter 'formVersion' not set");
            // The check above rejects only a null field, so an empty or non-numeric formVersion
            // fails here with a FormatException.
            var version = int.Parse(formVersion);
            var dataProvider = ((IFormDataProvider)_workflowRuntime.PersistenceProvider);
            await dataProvider.DeleteFormVersionAsync(formName, version, designerRequest.TenantId);
            return true;
        }
    }
}
