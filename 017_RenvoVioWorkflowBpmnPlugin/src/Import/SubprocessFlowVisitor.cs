/*
 * Creates the transition for a flow leaving a subprocess. It marks that transition as a parallel
 * start when the subprocess has more than one outgoing flow; incoming flows need no change.
 */
using RenvoVio.Workflow.BpmnPlugin.Model;

namespace RenvoVio.Workflow.BpmnPlugin.Import
{
    public class SubprocessFlowVisitor : BaseFlowVisitor
    {
        public virtual void AddOutgoingFlow(TSubProcess subProcess, TSequenceFlow flow, BpmnConverterContext context)
        {
            var transitionBuilder = CreateTransition(flow, context);
            if (subProcess.Outgoing.Count > 1)
            {
                transitionBuilder.ParallelStart();
            }
        }

        public virtual void UpdateIncomingFlow(TSubProcess subProcess, TSequenceFlow flow, BpmnConverterContext context)
        {
        }
    }
}
