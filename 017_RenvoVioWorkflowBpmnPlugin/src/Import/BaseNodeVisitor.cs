/*
 * Creates the workflow activity for a BPMN flow node, keyed by the node's Id.
 */
using RenvoVio.Workflow.BpmnPlugin.Model;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Model.Builder;
namespace RenvoVio.Workflow.BpmnPlugin.Import;

public abstract class BaseNodeVisitor : BaseVisitor
{
    protected IActivityBuilder CreateActivity(TFlowNode flowNode, BpmnConverterContext context)
    {
        var ab = context.Builder.CreateActivity(flowNode.Id);

        // A non-blank name becomes a settable state; a blank or missing name marks the activity as
        // not a state.
        if (!string.IsNullOrWhiteSpace(flowNode.Name))
        {
            ab.State(flowNode.Name).EnableSetState();
        }
        else
        {
            ab.NotState();
        }

        // Auto scheme update is set on every activity from the shared settings.
        if (Settings.DefaultAutoSchemeUpdate)
        {
            ab.EnableAutoSchemeUpdate();
        }
        else
        {
            ab.DisableAutoSchemeUpdate();
        }

        return ab;
    }
}
