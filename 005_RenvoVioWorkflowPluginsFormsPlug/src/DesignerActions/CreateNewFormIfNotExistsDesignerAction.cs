/*
 * Creates a form by name for the designer: it reads formName from the request's form data, rejects
 * a missing one, and passes it to the runtime's persistence provider with the plugin's default
 * form definition and the request's tenant, returning the provider's result as is.
 */
using System;
using System.Threading.Tasks;

using RenvoVio.Workflow.Core.Designer;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Plugins.FormsPlugin.DesignerActions;

internal class CreateNewFormIfNotExistsDesignerAction : IDesignerAction
{
    private readonly WorkflowRuntime _workflowRuntime;
    private readonly FormsPlugin _formsPlugin;

    internal CreateNewFormIfNotExistsDesignerAction(WorkflowRuntime workflowRuntime, FormsPlugin plugin)
    {
        _workflowRuntime = workflowRuntime;
        _formsPlugin = plugin;
    }

    public async Task<object> ExecuteDesignerApi(DesignerRequest designerRequest)
    {
        var formName = designerRequest.Form["formName"];
        // Only null is rejected; an empty name still reaches the provider.
        if (formName == null)
        {
            throw new ArgumentException("Parameter 'formName' not set");
        }

        return await _workflowRuntime.PersistenceProvider.CreateNewFormIfNotExistsAsync(
            formName,
            _formsPlugin.Settings.DefaultFormDefinition,
            designerRequest.TenantId);
    }
}
