/*
 * Creates workflow activities for BPMN event nodes. AddEvent dispatches by event type. Start
 * events produce or reuse the single initial activity, end events produce a final activity tagged
 * with a custom type, and intermediate catch events produce an activity tagged as a message or
 * timer catch. Throw events produce an ordinary activity with a commentary, while boundary events
 * and catch events after an event-based gateway produce none. EventFlowVisitor depends on these
 * activities: start flows look up the initial activity and boundary flows leave from the host
 * activity. The empty Add*Extensions methods let subclasses read extension elements.
 */
using RenvoVio.Workflow.BpmnPlugin.Model;
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Core.Model.Builder;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvoVio.Workflow.BpmnPlugin.Import
{
    public class EventNodeVisitor : BaseNodeVisitor
    {
        public void AddEvent(TEvent bpmnEvent, BpmnConverterContext context)
        {
            switch (bpmnEvent)
            {
                case TStartEvent startEvent:
                    AddStartEvent(startEvent, context);
                    break;
                case TEndEvent endEvent:
                    AddEndEvent(endEvent, context);
                    break;
                case TIntermediateCatchEvent intermediateCatchEvent:
                    AddIntermediateCatchEvent(intermediateCatchEvent, context);
                    break;
                case TIntermediateThrowEvent intermediateThrowEvent:
                    AddIntermediateThrowEvent(intermediateThrowEvent, context);
                    break;
                case TImplicitThrowEvent implicitThrowEvent:
                    AddImplicitThrowEvent(implicitThrowEvent, context);
                    break;
                case TBoundaryEvent boundaryEvent:
                    AddBoundaryEvent(boundaryEvent, context);
                    break;
                default:
                    context.LogIssue($"Unsupported event '{bpmnEvent.Id}' of type {bpmnEvent.GetType().Name}. Element will be ignored.");
                    break;
            }
        }

        protected virtual void AddStartEvent(TStartEvent startEvent, BpmnConverterContext context)
        {
            // SingleOrDefault throws if several initial activities exist. A non-null result means
            // an earlier start event already created the initial activity.
            var stubActivity = context.Builder.ProcessDefinition.Activities.SingleOrDefault(a => a.IsInitial);
            var hasEventDefinition = startEvent.EventDefinition.Any();

            // The first start event without definitions becomes the initial activity.
            if (stubActivity == null && !hasEventDefinition)
            {
                var activityBuilder = CreateActivity(startEvent, context)
                    .Initial()
                    .CreateOrUpdateAnnotation(FormBase.CustomTypeAnnotationName, "BpmnStartEvent");
                AddStartEventExtensions(activityBuilder, startEvent, startEvent.ExtensionElements, context);
                return;
            }
            if (stubActivity == null && hasEventDefinition)
            {
                // A start event with a definition becomes the generic initial activity only if the
                // model has no plain start event; a null definition list also counts as plain. If
                // a plain one exists, nothing is created here, and that plain event later creates
                // the initial activity.
                if (!context.FlowElements.Any(f => f is TStartEvent fe && !(fe.EventDefinition?.Any() ?? false)))
                {
                    var commentary = $"Event definitions are not fully supported for {startEvent.GetReadableName()}s. Generic start event will be created for {startEvent.GetReadableName()} '{startEvent.Id}'.";
                    context.LogIssue(commentary);
                    var activityBuilder = CreateActivity(startEvent, context)
                        .Initial()
                        .CreateOrUpdateAnnotation(FormBase.CustomTypeAnnotationName, "BpmnStartEvent")
                        .AppendCommentary(commentary);
                    AddStartEventExtensions(activityBuilder, startEvent, startEvent.ExtensionElements, context);
                    return;
                }
            }
            // Start events that come after the initial activity exists are merged into it and get
            // no activity of their own.
            if (stubActivity != null)
            {
                var initialActivity = context.Builder.UpdateActivity(stubActivity);
                if (!hasEventDefinition)
                {
                    // For example, with two plain start events the first creates the initial
                    // activity and the second throws here, which stops the conversion.
                    throw new Exception("Multiple start events without event definitions are not supported.");
                }
                // The definition itself is not stored on the activity;
                // EventFlowVisitor.AddTriggerForFlow turns a message or timer definition into a
                // trigger on the outgoing transitions.
                var commentary = $"Event definitions are not fully supported for {startEvent.GetReadableName()}s. Existing start event will be used for {startEvent.GetReadableName()} '{startEvent.Id}'.";
                context.LogIssue(commentary);
                initialActivity.AppendCommentary(commentary);
            }
        }

        protected virtual void AddStartEventExtensions(IActivityBuilder activityBuilder, TStartEvent startEvent, TExtensionElements extensionElements, BpmnConverterContext context)
        {
        }

        protected virtual void AddEndEvent(TEndEvent endEvent, BpmnConverterContext context)
        {
            var activityBuilder = CreateActivity(endEvent, context);
            // The activity is marked final before SpecifyEndEvent runs, whatever its definitions
            // are.
            activityBuilder.Final();
            SpecifyEndEvent(activityBuilder, endEvent, endEvent.EventDefinition.ToList(), context);
            AddEndEventExtensions(activityBuilder, endEvent, endEvent.ExtensionElements, context);
        }

        protected virtual void SpecifyEndEvent(IActivityBuilder activityBuilder, TEndEvent endEvent, List<TEventDefinition> eventDefinitions, BpmnConverterContext context)
        {
            // Only a plain end event or a single terminate definition sets a custom type; any
            // other case leaves just a commentary.
            if (!eventDefinitions.Any())
            {
                activityBuilder.CreateOrUpdateAnnotation(FormBase.CustomTypeAnnotationName, "BpmnEndEvent");
                return;
            }
            if (eventDefinitions.Count > 1)
            {
                var commentary = $"Multiple event definitions are not supported. Event definitions for {endEvent.GetReadableName()} '{endEvent.Id}' will be ignored.";
                context.LogIssue(commentary);
                activityBuilder.AppendCommentary(commentary);
                return;
            }
            var eventDefinition = eventDefinitions.Single();
            if (eventDefinition is TTerminateEventDefinition)
            {
                activityBuilder.CreateOrUpdateAnnotation(FormBase.CustomTypeAnnotationName, "BpmnTerminateEvent");
                return;
            }
            var commentary2 = $"{eventDefinition.GetReadableName(false)}s are not supported for {endEvent.GetReadableName()}s. Event definition will be ignored for {endEvent.GetReadableName()} '{endEvent.Id}'.";
            context.LogIssue(commentary2);
            activityBuilder.AppendCommentary(commentary2);
        }

        protected virtual void AddEndEventExtensions(IActivityBuilder activityBuilder, TEndEvent endEvent, TExtensionElements extensionElements, BpmnConverterContext context)
        {
        }

        protected virtual void AddIntermediateCatchEvent(TIntermediateCatchEvent intermediateCatchEvent, BpmnConverterContext context)
        {
            // Events after an event-based gateway get no activity, and
            // EventFlowVisitor.AddOutgoingFlowIntermediateCatchEvent skips their flows with the
            // same check.
            if (intermediateCatchEvent.IsPartOfEventBasedGateway(context))
            {
                return;
            }
            var activityBuilder = CreateActivity(intermediateCatchEvent, context);
            SpecifyIntermediateCatchEvent(activityBuilder, intermediateCatchEvent, intermediateCatchEvent.EventDefinition.ToList(), context);
            AddIntermediateCatchEventExtensions(activityBuilder, intermediateCatchEvent, intermediateCatchEvent.ExtensionElements, context);
        }

        protected virtual void SpecifyIntermediateCatchEvent(IActivityBuilder activityBuilder, TIntermediateCatchEvent intermediateCatchEvent, List<TEventDefinition> eventDefinitions, BpmnConverterContext context)
        {
            // With no definitions, the activity gets no custom type and no commentary here.
            // EventFlowVisitor still logs its outgoing flow as having an empty event definition.
            if (!eventDefinitions.Any())
            {
                return;
            }
            if (eventDefinitions.Count > 1)
            {
                var commentary = $"Multiple event definitions are not supported. Event definitions for {intermediateCatchEvent.GetReadableName()} '{intermediateCatchEvent.Id}' will be ignored.";
                context.LogIssue(commentary);
                activityBuilder.AppendCommentary(commentary);
                return;
            }
            var eventDefinition = eventDefinitions.Single();
            switch (eventDefinition)
            {
                case TMessageEventDefinition messageEventDefinition:
                    activityBuilder.CreateOrUpdateAnnotation(FormBase.CustomTypeAnnotationName, "BpmnMessageCatchEvent");
                    var message = context.FindMessage(messageEventDefinition.MessageRef?.Name);
                    var commandName = message?.Name;
                    // __commandName is set only when a message is found and its name is not blank.
                    // The message name is used, not the reference name.
                    if (!string.IsNullOrWhiteSpace(commandName))
                    {
                        activityBuilder.CreateOrUpdateAnnotation("__commandName", commandName);
                    }
                    break;
                case TTimerEventDefinition timerEventDefinition:
                    activityBuilder.CreateOrUpdateAnnotation(FormBase.CustomTypeAnnotationName, "BpmnTimerCatchEvent")
                        .CreateOrUpdateAnnotation("__timerName", intermediateCatchEvent.Id);
                    break;
                default:
                    var commentary = $"{intermediateCatchEvent.GetReadableName(false)} has unsupported {eventDefinition.GetReadableName(true)}. Ordinary activity will be added for {intermediateCatchEvent.GetReadableName()} '{intermediateCatchEvent.Id}'.";
                    context.LogIssue(commentary);
                    activityBuilder.AppendCommentary(commentary);
                    break;
            }
        }

        protected virtual void AddIntermediateCatchEventExtensions(IActivityBuilder activityBuilder, TIntermediateCatchEvent intermediateCatchEvent, TExtensionElements extensionElements, BpmnConverterContext context)
        {
        }

        /// <summary>
        /// Empty on purpose here: boundary events add no activity, and their flows start from the
        /// host activity in EventFlowVisitor.AddOutgoingFlowBoundaryEvent.
        /// </summary>
        protected virtual void AddBoundaryEvent(TBoundaryEvent boundaryEvent, BpmnConverterContext context)
        {
        }

        protected virtual void AddIntermediateThrowEvent(TIntermediateThrowEvent bpmnIntermediateThrowEvent, BpmnConverterContext context)
        {
            AddUnsupportedEvent(bpmnIntermediateThrowEvent, context);
        }

        protected virtual void AddImplicitThrowEvent(TImplicitThrowEvent bpmnImplicitThrowEvent, BpmnConverterContext context)
        {
            AddUnsupportedEvent(bpmnImplicitThrowEvent, context);
        }

        private void AddUnsupportedEvent(TEvent bpmnEvent, BpmnConverterContext context)
        {
            var commentary = $"{bpmnEvent.GetReadableName(false)}s are not supported. Ordinary activity will be added for {bpmnEvent.GetReadableName()} '{bpmnEvent.Id}'.";
            context.LogIssue(commentary);
            // Throw events keep an ordinary activity so that flows into and out of them still have
            // an endpoint.
            CreateActivity(bpmnEvent, context).CreateCommentary(commentary);
        }
    }
}
