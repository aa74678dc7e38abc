/*
 * Loads one form for the request's tenant and returns it to the designer. formName is required and
 * formVersion is optional. A suppressThrow flag decides whether a missing form is an error or a
 * null result.
 */
using RenvoVio.Workflow.Core.Designer;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using System;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Plugins.FormsPlugin.DesignerActions
{
    internal class GetFormDesignerAction : IDesignerAction
    {
        private readonly WorkflowRuntime _workflowRuntime;
        internal GetFormDesignerAction(WorkflowRuntime workflowRuntime)
        {
            _workflowRuntime = workflowRuntime;
        }
        public async Task<object> ExecuteDesignerApi(DesignerRequest designerRequest)
        {
            var formName = designerRequest.Form["formName"] ?? throw new ArgumentException("Parameter 'formName' not set");
            var formVersionString = designerRequest.Form["formVersion"];
            var suppressThrowString = designerRequest.Form["suppressThrow"];
            // A missing or empty formVersion becomes null and is passed to GetFormAsync as is,
            // while a non-numeric value throws FormatException.
            var formVersion = !string.IsNullOrEmpty(formVersionString) ? int.Parse(formVersionString) : (int?)null;
            
            var form = await ((IFormDataProvider)_workflowRuntime.PersistenceProvider).GetFormAsync(formName, formVersion, designerRequest.TenantId);

            // Only the exact lowercase string true suppresses the exception, and in that case a
            // missing form comes back as null.
            if (form == null && suppressThrowString != "true")
                throw new Exception($"Form {new FormKey { FormName = formName, FormVersion = formVersion }.FullName} not found.");

            return form;
        }
    }
}
