/*
 * Saves a new definition for one form version for the request's tenant. The fields formName,
 * formVersion, lock and definition are all required, and each is rejected with ArgumentException
 * when null or empty. The two numbers are then parsed and the call returns whatever
 * UpdateFormAsync yields.
 */
using RenvoVio.Workflow.Core.Designer;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using System;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Plugins.FormsPlugin.DesignerActions
{
    internal class UpdateFormDesignerAction : IDesignerAction
    {
        private readonly WorkflowRuntime _workflowRuntime;
        internal UpdateFormDesignerAction(WorkflowRuntime workflowRuntime)
        {
            _workflowRuntime = workflowRuntime;
        }
        public async Task<object> ExecuteDesignerApi(DesignerRequest designerRequest)
        {
            var formName = designerRequest.Form["formName"];
            
            if (string.IsNullOrEmpty(formName))
                throw new ArgumentException("Parameter 'formName' not set");
            
            var formVersionString = designerRequest.Form["formVersion"];
            
            if (string.IsNullOrEmpty(formVersionString))
                throw new ArgumentException("Parameter 'formVersion' not set");

            var lockRevisionString = designerRequest.Form["lock"];

            if (string.IsNullOrEmpty(lockRevisionString))
                throw new ArgumentException("Parameter 'lock' not set");
            
            // lock is parsed before definition is checked, so a non-numeric lock fails with
            // FormatException even when definition is also missing.
            var lockRevision = int.Parse(lockRevisionString);
                       
            var definition = designerRequest.Form["definition"];
            
            if (string.IsNullOrEmpty(definition))
                throw new ArgumentException("Parameter 'definition' not set");
           
            // formVersion is parsed last, only after all four fields are known to be non-empty,
            // and a non-numeric value throws FormatException here.
            var formVersion = int.Parse(formVersionString);

            return await ((IFormDataProvider)_workflowRuntime.PersistenceProvider).UpdateFormAsync(formName, formVersion, lockRevision, definition, designerRequest.TenantId);
          }
    }
}
