/*
 * Handles sequence flows around call activities: each outgoing flow becomes a transition through
 * the base visitor, and incoming flows are left unchanged.
 */
using RenvoVio.Workflow.BpmnPlugin.Model;
using RenvoVio.Workflow.Core.Model.Builder;

namespace RenvoVio.Workflow.BpmnPlugin.Import;

public class CallActivityFlowVisitor : BaseFlowVisitor
{
    public virtual void AddOutgoingFlow(TCallActivity callActivity, TSequenceFlow flow, BpmnConverterContext context)
    {
        var transitionBuilder = CreateTransition(flow, context);

        // When a call activity has several outgoing flows, each of their transitions is marked
        // ParallelStart.
        if (callActivity.Outgoing.Count > 1)
            transitionBuilder.ParallelStart();
    }

    public virtual void UpdateIncomingFlow(TCallActivity callActivity, TSequenceFlow flow, BpmnConverterContext context)
    {
        //Do nothing
    }
}
