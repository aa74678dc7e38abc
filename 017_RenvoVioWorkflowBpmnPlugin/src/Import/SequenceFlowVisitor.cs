/*
 * Turns each BPMN sequence flow into workflow transitions by finding its endpoints in
 * context.FlowElements and handing the flow to the visitor for that element's kind.
 * AddSequenceFlow dispatches on the source element to create the outgoing transition, and
 * UpdateSequenceFlow dispatches on the target element to adjust it. A flow whose source or target
 * id is absent is skipped; only AddSequenceFlow logs an issue for it. The five per-kind visitors
 * are injected once and shared by both methods.
 */
using System;
using System.Linq;
using RenvoVio.Workflow.BpmnPlugin.Model;

namespace RenvoVio.Workflow.BpmnPlugin.Import
{
    internal class SequenceFlowVisitor : BaseVisitor
    {
        private readonly TaskFlowVisitor _taskFlowVisitor;
        private readonly GatewayFlowVisitor _gatewayFlowVisitor;
        private readonly EventFlowVisitor _eventFlowVisitor;
        private readonly SubprocessFlowVisitor _subprocessFlowVisitor;
        private readonly CallActivityFlowVisitor _callActivityFlowVisitor;

        public SequenceFlowVisitor(
            TaskFlowVisitor taskFlowVisitor,
             GatewayFlowVisitor gatewayFlowVisitor,
             EventFlowVisitor eventFlowVisitor,
             SubprocessFlowVisitor subprocessFlowVisitor,
             CallActivityFlowVisitor callActivityFlowVisitor)
        {
            _taskFlowVisitor = taskFlowVisitor;
            _gatewayFlowVisitor = gatewayFlowVisitor;
            _eventFlowVisitor = eventFlowVisitor;
            _subprocessFlowVisitor = subprocessFlowVisitor;
            _callActivityFlowVisitor = callActivityFlowVisitor;
        }

        public void AddSequenceFlow(TSequenceFlow sequenceFlow, BpmnConverterContext context)
        {
            // SingleOrDefault throws if two flow elements share the source id, so ids in
            // FlowElements must be unique.
            var sourceFE = context.FlowElements.SingleOrDefault(x => x.Id == sequenceFlow.SourceRef);
            if (sourceFE == null)
            {
                context.LogIssue($"Source flow element '{sequenceFlow.SourceRef}' not found. Flow '{sequenceFlow.Id}' will be ignored.");
                return;
            }

            // The target is only checked for presence here; its kind matters only in
            // UpdateSequenceFlow.
            if (context.FlowElements.All(x => x.Id != sequenceFlow.TargetRef))
            {
                context.LogIssue($"Target flow element '{sequenceFlow.TargetRef}' not found. Flow '{sequenceFlow.Id}' will be ignored.");
                return;
            }

            // Any element that is a TTask goes to the task visitor, which then picks the concrete
            // task subtype itself.
            switch (sourceFE)
            {
                case TTask task:
                    _taskFlowVisitor.AddOutgoingFlow(task, sequenceFlow, context);
                    break;
                case TGateway gateway:
                    _gatewayFlowVisitor.AddOutgoingFlow(gateway, sequenceFlow, context);
                    break;
                case TEvent intEvent:
                    _eventFlowVisitor.AddOutgoingFlow(intEvent, sequenceFlow, context);
                    break;
                case TSubProcess subprocess:
                    _subprocessFlowVisitor.AddOutgoingFlow(subprocess, sequenceFlow, context);
                    break;
                case TCallActivity callActivity:
                    _callActivityFlowVisitor.AddOutgoingFlow(callActivity, sequenceFlow, context);
                    break;
                // Any other element kind creates no transition, and the flow is dropped with a
                // logged issue.
                default:
                    context.LogIssue($"Unsupported source flow element '{sourceFE.Id}' of type {sourceFE.GetType().Name}. Flow will be ignored.");
                    break;
            }
        }

        public void UpdateSequenceFlow(TSequenceFlow sequenceFlow, BpmnConverterContext context)
        {
            // A flow with a missing endpoint returns without logging; AddSequenceFlow is the
            // method that reports such flows.
            if (context.FlowElements.All(x => x.Id != sequenceFlow.SourceRef) ||
                context.FlowElements.All(x => x.Id != sequenceFlow.TargetRef))
            {
                return;
            }

            // Single is reached only after the presence check, so it throws only if the target id
            // is duplicated.
            var targetFE = context.FlowElements.Single(x => x.Id == sequenceFlow.TargetRef);
            switch (targetFE)
            {
                case TTask task:
                    _taskFlowVisitor.UpdateIncomingFlow(task, sequenceFlow, context);
                    break;
                case TGateway gateway:
                    _gatewayFlowVisitor.UpdateIncomingFlow(gateway, sequenceFlow, context);
                    break;
                case TEvent intEvent:
                    _eventFlowVisitor.UpdateIncomingFlow(intEvent, sequenceFlow, context);
                    break;
                case TSubProcess subprocess:
                    _subprocessFlowVisitor.UpdateIncomingFlow(subprocess, sequenceFlow, context);
                    break;
                case TCallActivity callActivity:
                    _callActivityFlowVisitor.UpdateIncomingFlow(callActivity, sequenceFlow, context);
                    break;
                default:
                    context.LogIssue($"Unsupported target flow element '{targetFE.Id}' of type {targetFE.GetType().Name}. Flow won't be updated.");
                    break;
            }
        }
    }
}
