/*
 * Creates a new version of a named form for the designer, using the plugin's default form
 * definition and the request's tenant. formName is required, formVersion is optional, and the
 * provider's result is returned unchanged.
 */
using System;
using System.Threading.Tasks;

using RenvoVio.Workflow.Core.Designer;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Plugins.FormsPlugin.DesignerActions;

internal class CreateNewFormVersionDesignerAction : IDesignerAction
{
    private readonly WorkflowRuntime _workflowRuntime;
    private readonly FormsPlugin _formsPlugin;

    internal CreateNewFormVersionDesignerAction(WorkflowRuntime workflowRuntime, FormsPlugin plugin)
    {
        _workflowRuntime = workflowRuntime;
        _formsPlugin = plugin;
    }

    public async Task<object> ExecuteDesignerApi(DesignerRequest designerRequest)
    {
        var formName = designerRequest.Form["formName"];
        if (formName == null)
        {
            throw new ArgumentException("Parameter 'formName' not set");
        }

        var formVersion = designerRequest.Form["formVersion"];

        // A missing or empty formVersion becomes null; otherwise int.Parse converts it, so "3"
        // yields 3, while a non-numeric value throws FormatException before persistence is called.
        var fVersion = !string.IsNullOrEmpty(formVersion)
            ? (int?)int.Parse(formVersion)
            : default;

        return await _workflowRuntime.PersistenceProvider.CreateNewFormVersionAsync(
            formName,
            _formsPlugin.Settings.DefaultFormDefinition,
            fVersion,
            designerRequest.TenantId);
    }
}
