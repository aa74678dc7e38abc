/*
 * Turns BPMN sequence flows that touch events into transitions of the process definition held in
 * the converter context. AddOutgoingFlow picks a handler by the concrete type of the flow's source
 * event. Start events, boundary events and standalone intermediate catch events become transitions
 * whose trigger comes from the event's single definition: a message adds a command and a timer
 * adds a timer. Throw events get a transition that only carries a commentary, and end events are
 * just logged. UpdateIncomingFlow dispatches by target event type to overridable hooks that do
 * nothing here.
 */
using RenvoVio.Workflow.BpmnPlugin.Model;
using System.Linq;

namespace RenvoVio.Workflow.BpmnPlugin.Import
{
    public class EventFlowVisitor : BaseFlowVisitor
    {
        
        public void AddOutgoingFlow(TEvent bpmnEvent, TSequenceFlow flow, BpmnConverterContext context)
        {
            // Cases are tried top to bottom and the first type match wins; any other event type
            // reaches default, which logs and creates no transition.
            switch (bpmnEvent)
            {
                case TStartEvent startEvent:
                    AddOutgoingFlowStartEvent(startEvent, flow, context);
                    break;
                case TEndEvent endEvent:
                    // No transition is created, so this flow is missing from the built process and
                    // is recorded only in the issue log.
                    context.LogIssue($"End event '{endEvent.Id}' has unexpected outgoing flow '{flow.Id}'. Flow will be ignored.");
                    break;
                case TIntermediateCatchEvent intermediateCatchEvent:
                    AddOutgoingFlowIntermediateCatchEvent(intermediateCatchEvent, flow, context);
                    break;
                case TIntermediateThrowEvent intermediateThrowEvent:
                    AddOutgoingFlowIntermediateThrowEvent(intermediateThrowEvent, flow, context);
                    break;
                case TImplicitThrowEvent implicitThrowEvent:
                    AddOutgoingFlowImplicitThrowEvent(implicitThrowEvent, flow, context);
                    break;
                case TBoundaryEvent boundaryEvent:
                    AddOutgoingFlowBoundaryEvent(boundaryEvent, flow, context);
                    break;
                default:
                    context.LogIssue($"Unsupported event '{bpmnEvent.Id}' of type {bpmnEvent.GetType().Name}. Flow '{flow.Id}' will be ignored.");
                    break;
            }
        }

        protected virtual void AddOutgoingFlowStartEvent(TStartEvent startEvent, TSequenceFlow flow, BpmnConverterContext context)
        {
            // The transition starts at the one activity marked initial, not at an activity of this
            // event. Single throws if there is no initial activity or more than one, so
            // EventNodeVisitor.AddStartEvent must already have created or reused it.
            var initialActivity = context.Builder.ProcessDefinition.Activities.Single(a => a.IsInitial);
            // GetActivity returns the target's activity through the out parameter and hands back
            // the builder, so the call chains into CreateTransition, which uses the flow id as the
            // transition id.
            var transition = context.Builder.GetActivity(flow.TargetRef, out var toActivity).CreateTransition(flow.Id, initialActivity, toActivity);
            // For example, a start event with outgoing flows A and B yields two transitions from
            // the initial activity, and each one is marked as a parallel start.
            if (startEvent.Outgoing.Count > 1)
            {
                transition.ParallelStart();
            }
            AddTriggerForFlow(startEvent, flow, context, transition);
        }

        protected virtual void AddOutgoingFlowIntermediateCatchEvent(TIntermediateCatchEvent intermediateCatchEvent, TSequenceFlow flow, BpmnConverterContext context)
        {
            // EventNodeVisitor creates no activity for these events either, so this visitor adds
            // neither an activity nor a transition for them.
            if (intermediateCatchEvent.IsPartOfEventBasedGateway(context))
            {
                return;
            }
            AddTriggeredFlow(intermediateCatchEvent, flow, context);
        }

        protected virtual void AddOutgoingFlowIntermediateThrowEvent(TIntermediateThrowEvent intermediateThrowEvent, TSequenceFlow flow, BpmnConverterContext context)
        {
            AddUnsupportedFlow(intermediateThrowEvent, flow, context);
        }

        protected virtual void AddOutgoingFlowImplicitThrowEvent(TImplicitThrowEvent implicitThrowEvent, TSequenceFlow flow, BpmnConverterContext context)
        {
            AddUnsupportedFlow(implicitThrowEvent, flow, context);
        }

        protected virtual void AddOutgoingFlowBoundaryEvent(TBoundaryEvent boundaryEvent, TSequenceFlow flow, BpmnConverterContext context)
        {
            // A boundary event has no activity of its own because
            // EventNodeVisitor.AddBoundaryEvent adds none. Its flow therefore leaves from the
            // activity of the node it is attached to.
            var attachedTo = context.GetFlowNode(boundaryEvent.AttachedToRef.Name);
            if (attachedTo == null)
            {
                context.LogIssue($"Boundary event '{boundaryEvent.Id}' has invalid attached to reference '{boundaryEvent.AttachedToRef.Name}'. Boundary event will be ignored.");
                return;
            }
            // The first GetActivity resolves the host activity and the second resolves the flow
            // target, both through out parameters on one builder chain.
            var transitionBuilder = context.Builder.GetActivity(attachedTo.Id, out var fromActivity).GetActivity(flow.TargetRef, out var toActivity).CreateTransition(flow.Id, fromActivity, toActivity);
            // A non-interrupting event still gets the same transition as an interrupting one; the
            // only difference is the logged issue and the commentary on that transition.
            if (!boundaryEvent.CancelActivity)
            {
                var commentary = $"Non interrupting boundary events are not supported. Flow '{flow.Id}' may not work as expected.";
                context.LogIssue(commentary);
                transitionBuilder.AppendCommentary(commentary);
            }
            if (boundaryEvent.Outgoing.Count > 1)
            {
                transitionBuilder.ParallelStart();
            }
            AddTriggerForFlow(boundaryEvent, flow, context, transitionBuilder);
        }

        private void AddTriggeredFlow(TCatchEvent catchEvent, TSequenceFlow flow, BpmnConverterContext context)
        {
            var transition = CreateTransition(flow, context);
            if (catchEvent.Outgoing.Count > 1)
            {
                transition.ParallelStart();
            }
            AddTriggerForFlow(catchEvent, flow, context, transition);
        }

        private void AddTriggerForFlow(TCatchEvent catchEvent, TSequenceFlow flow, BpmnConverterContext context, Core.Model.Builder.ITransitionBuilder transitionBuilder)
        {
            // A null event, or a start event with no definitions, leaves the transition with no
            // trigger and no commentary.
            if (catchEvent == null || catchEvent is TStartEvent && !catchEvent.EventDefinition.Any())
            {
                return;
            }
            // With two or more definitions no trigger is set. The commentary is written both to
            // the transition and to its source activity, which is reached through Transition.From.
            if (catchEvent.EventDefinition.Count > 1)
            {
                var commentary = $"Multiple event definitions are not supported. Event definitions for {catchEvent.GetReadableName()} '{catchEvent.Id}' will be ignored. This will impact the flow '{flow.Id}'.";
                context.LogIssue(commentary);
                transitionBuilder.AppendCommentary(commentary).UpdateActivity(transitionBuilder.Transition.From).AppendCommentary(commentary);
                return;
            }
            // The message check runs before the timer check, and each branch returns once it has
            // added its trigger.
            if (catchEvent.IsMessageCatchEvent())
            {
                AddCommand(catchEvent, transitionBuilder, context);
                return;
            }
            if (catchEvent.IsTimerCatchEvent())
            {
                AddTimer(catchEvent, transitionBuilder, context);
                return;
            }
            // Here the event has zero or one definition, and that definition is neither a message
            // nor a timer. SingleOrDefault gives null when the list is empty, so a plain
            // intermediate catch event is reported with the text "empty event definition".
            var eventDefinition = catchEvent.EventDefinition.SingleOrDefault()?.GetReadableName();
            eventDefinition ??= "empty event definition";
            var commentary2 = $"{catchEvent.GetReadableName(false)} has unsupported {eventDefinition}. Event definition for {catchEvent.GetReadableName()} '{catchEvent.Id}' will be ignored. This will impact the flow '{flow.Id}'.";
            context.LogIssue(commentary2);
            transitionBuilder.AppendCommentary(commentary2).UpdateActivity(transitionBuilder.Transition.From).AppendCommentary(commentary2);
        }

        private void AddUnsupportedFlow(TEvent bpmnEvent, TSequenceFlow flow, BpmnConverterContext context)
        {
            var commentary = $"{bpmnEvent.GetReadableName(false)}s are not supported. This will impact the flow '{flow.Id}'.";
            context.LogIssue(commentary);
            // The transition is still created, so the flow keeps its place in the process and
            // carries the commentary.
            CreateTransition(flow, context).CreateCommentary(commentary);
        }

        public void UpdateIncomingFlow(TEvent bpmnEvent, TSequenceFlow flow, BpmnConverterContext context)
        {
            // Incoming flows into start and boundary events are only logged. The other known types
            // go to virtual hooks that are empty here, so a subclass can override them to change
            // the target activity.
            switch (bpmnEvent)
            {
                case TStartEvent startEvent:
                    context.LogIssue($"Start event '{startEvent.Id}' has unexpected incoming flow '{flow.Id}'. Flow won't be updated.");
                    break;
                case TEndEvent endEvent:
                    UpdateIncomingFlowEndEvent(endEvent, flow, context);
                    break;
                case TIntermediateCatchEvent intermediateCatchEvent:
                    UpdateIncomingFlowIntermediateCatchEvent(intermediateCatchEvent, flow, context);
                    break;
                case TIntermediateThrowEvent intermediateThrowEvent:
                    UpdateIncomingFlowIntermediateThrowEvent(intermediateThrowEvent, flow, context);
                    break;
                case TImplicitThrowEvent implicitThrowEvent:
                    UpdateIncomingFlowImplicitThrowEvent(implicitThrowEvent, flow, context);
                    break;
                case TBoundaryEvent boundaryEvent:
                    context.LogIssue($"Boundary event '{boundaryEvent.Id}' has unexpected incoming flow '{flow.Id}'. Flow won't be updated.");
                    break;
                default:
                    context.LogIssue($"Unsupported event '{bpmnEvent.Id}' of type {bpmnEvent.GetType().Name}. Flow '{flow.Id}' won't be updated.");
                    break;
            }
        }

        protected virtual void UpdateIncomingFlowEndEvent(TEndEvent endEvent, TSequenceFlow flow, BpmnConverterContext context)
        {

        }

        protected virtual void UpdateIncomingFlowIntermediateCatchEvent(TIntermediateCatchEvent intermediateCatchEvent, TSequenceFlow flow, BpmnConverterContext context)
        {

        }

        protected virtual void UpdateIncomingFlowIntermediateThrowEvent(TIntermediateThrowEvent intermediateThrowEvent, TSequenceFlow flow, BpmnConverterContext context)
        {

        }

        protected virtual void UpdateIncomingFlowImplicitThrowEvent(TImplicitThrowEvent implicitThrowEvent, TSequenceFlow flow, BpmnConverterContext context)
        {

        }
    }
}
