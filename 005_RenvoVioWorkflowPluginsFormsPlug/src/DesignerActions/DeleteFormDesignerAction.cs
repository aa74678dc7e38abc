/*
 * Deletes a named form for the request's tenant through the runtime's persistence provider, after
 * rejecting a request without formName.
 */
using System;
using System.Threading.Tasks;

using RenvoVio.Workflow.Core.Designer;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Plugins.FormsPlugin.DesignerActions;

internal class DeleteFormDesignerAction : IDesignerAction
{
    private readonly WorkflowRuntime _workflowRuntime;

    internal DeleteFormDesignerAction(WorkflowRuntime workflowRuntime)
    {
        _workflowRuntime = workflowRuntime;
    }

    public async Task<object> ExecuteDesignerApi(DesignerRequest designerRequest)
    {
        var formName = designerRequest.Form["formName"];
        if (formName == null)
        {
            throw new ArgumentException("Parameter 'formName' not set");
        }

        await _workflowRuntime.PersistenceProvider.DeleteFormAsync(formName, designerRequest.TenantId);
        // True is returned once the awaited delete completes without throwing; any exception from
        // the provider propagates to the caller.
        return true;
    }
}
