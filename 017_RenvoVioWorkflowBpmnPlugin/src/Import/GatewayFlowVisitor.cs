/*
 * Turns BPMN sequence flows attached to gateways into builder transitions. AddOutgoingFlow
 * dispatches on the concrete gateway type to a virtual handler. Most handlers create the
 * transition from the flow and then mark it as the default branch, a parallel start or a
 * conditional branch. The event-based gateway instead builds transitions that skip its target
 * event and carry that event's trigger. UpdateIncomingFlow handles flows entering a gateway; only
 * a parallel gateway with two or more incoming flows changes them, marking each as a parallel
 * join. Every handler is virtual, so a subclass can change one gateway kind's rules without
 * touching the dispatch.
 */
using System.Linq;
using System.Text.RegularExpressions;
using RenvoVio.Workflow.BpmnPlugin.Model;
using RenvoVio.Workflow.Core.Model.Builder;

namespace RenvoVio.Workflow.BpmnPlugin.Import
{
    public class GatewayFlowVisitor : BaseFlowVisitor
    {
        /// <summary>
        /// Matches a whole string made only of letters from any script, digits, underscores and
        /// spaces. AddCondition uses it to tell a condition name from an expression: "Approved"
        /// matches, while "amount &gt; 100" fails on the '&gt;'.
        /// </summary>
        protected static readonly Regex _isConditionNameRegex = new Regex(@"^[\p{L}0-9_ ]+$");

        /// <summary>
        /// Добавление исходящего flow
        /// </summary>
        /// <param name="gateway">Исходящий gateway flow</param>
        /// <param name="flow">исходящий gateway flow</param>
        /// <param name="context">Контекст преобразования</param>
        public void AddOutgoingFlow(TGateway gateway, TSequenceFlow flow, BpmnConverterContext context)
        {
            // Dispatch is by runtime type in case order; a gateway type that matches no case gets
            // only a log entry, and no transition is created for the flow.
            switch (gateway)
            {
                case TExclusiveGateway exclusiveGateway:
                    AddOutgoingFlowExclusiveGateway(exclusiveGateway, flow, context);
                    break;
                case TParallelGateway parallelGateway:
                    AddOutgoingFlowParallelGateway(parallelGateway, flow, context);
                    break;
                case TEventBasedGateway eventBasedGateway:
                    AddOutgoingFlowEventBasedGateway(eventBasedGateway, flow, context);
                    break;
                case TInclusiveGateway inclusiveGateway:
                    AddOutgoingFlowInclusiveGateway(inclusiveGateway, flow, context);
                    break;
                case TComplexGateway complexGateway:
                    AddOutgoingFlowComplexGateway(complexGateway, flow, context);
                    break;
                default:
                    context.LogIssue($"Unsupported gateway '{gateway.Id}' of type {gateway.GetType().Name}. Flow '{flow.Id}' will be ignored.");
                    break;
            }
        }

        /// <summary>
        /// Добавление исходящего flow (ExclusiveGateway)
        /// </summary>
        /// <param name="exclusiveGateway">Исходящий exclusive gateway</param>
        /// <param name="flow">исходящий gateway flow</param>
        /// <param name="context">Контекст преобразования</param>
        protected virtual void AddOutgoingFlowExclusiveGateway(TExclusiveGateway exclusiveGateway, TSequenceFlow flow, BpmnConverterContext context)
        {
            var transition = CreateTransition(flow, context);
            // Default holds the id of the gateway's default flow. That flow becomes the Otherwise
            // branch and returns early, so any condition expression it carries is not read.
            if (exclusiveGateway.Default == flow.Id)
            {
                transition.Otherwise();
                return;
            }

            AddCondition(exclusiveGateway, flow, context, transition);
        }

        /// <summary>
        /// Добавление исходящего flow (ParallelGateway)
        /// </summary>
        /// <param name="parallelGateway">Исходящий parallel gateway</param>
        /// <param name="flow">исходящий gateway flow</param>
        /// <param name="context">Контекст преобразования</param>
        protected virtual void AddOutgoingFlowParallelGateway(TParallelGateway parallelGateway, TSequenceFlow flow, BpmnConverterContext context)
        {
            var transition = CreateTransition(flow, context);
            // A parallel gateway with a single outgoing flow is treated as a pass-through, so its
            // transition stays plain and gets no ParallelStart.
            if (parallelGateway.Outgoing.Count > 1)
            {
                transition.ParallelStart();
            }
        }

        /// <summary>
        /// Добавление исходящего flow (EventBasedGateway)
        /// </summary>
        /// <param name="eventBasedGateway">Исходящий event based gateway</param>
        /// <param name="flow">исходящий gateway flow</param>
        /// <param name="context">Контекст преобразования</param>
        protected virtual void AddOutgoingFlowEventBasedGateway(TEventBasedGateway eventBasedGateway, TSequenceFlow flow, BpmnConverterContext context)
        {
            // Single throws if no flow element has the target id, or if more than one has it.
            var targetElement = context.FlowElements.Single(f => f.Id == flow.TargetRef);

            var catchEvent = targetElement as TIntermediateCatchEvent;
            var receiveTask = targetElement as TReceiveTask;
            // The node is the catch event when the target is one, otherwise the receive task; it
            // is null when the target is neither, which the next check reports.
            TFlowNode flowNode = (TFlowNode)catchEvent ?? receiveTask;

            if (flowNode == null)
            {
                context.LogIssue($"Event based gateway '{eventBasedGateway.Id}' has invalid outgoing flow '{flow.Id}'." +
                             $" Target is not intermediate catch event or receive task. Flow ignored.");
                return;
            }

            // The target node's own outgoing flows are walked, not the gateway's. Outgoing entries
            // hold flow ids in Name. Each entry becomes a transition from the gateway
            // (flow.SourceRef) straight to the event's successor, keyed by that successor flow's
            // id, so the catch event or receive task gets no transition of its own and its trigger
            // is attached to these transitions instead.
            foreach (var outgoingFlowName in flowNode.Outgoing.Select(f => f.Name))
            {
                // Throws if the listed outgoing id does not resolve to exactly one sequence flow.
                var outgoingFlow = context.FlowElements.OfType<TSequenceFlow>().Single(f => f.Id == outgoingFlowName);
                var eventTargetRef = outgoingFlow.TargetRef;

                var transition = context.Builder
                    .GetActivity(flow.SourceRef, out var fromActivity)
                    .GetActivity(eventTargetRef, out var toActivity)
                    .CreateTransition(outgoingFlow.Id, fromActivity, toActivity);

                // Two or more paths leaving the event node start as parallel branches; a single
                // path stays a plain transition.
                if (flowNode.Outgoing.Count > 1)
                {
                    transition.ParallelStart();
                }

                if (catchEvent != null && receiveTask == null)
                {
                    // With two or more event definitions, the transition is kept but gets no
                    // trigger, only the warning as commentary; continue moves on to the next
                    // outgoing flow.
                    if (catchEvent.EventDefinition.Count > 1)
                    {
                        var logMessage =
                            $"Multiple event definitions are not supported. Event definitions for {catchEvent.GetReadableName(true)} '{catchEvent.Id}'" +
                            " will be ignored.";
                        context.LogIssue(logMessage);
                        transition.AppendCommentary(logMessage);
                        continue;
                    }

                    // Message catch events become a command on the transition and timer catch
                    // events become a timer; any other definition is logged and noted on the
                    // transition.
                    if (catchEvent.IsMessageCatchEvent())
                    {
                        AddCommand(catchEvent, transition, context);
                    }
                    else if (catchEvent.IsTimerCatchEvent())
                    {
                        AddTimer(catchEvent, transition, context);
                    }
                    else
                    {
                        // With two or more definitions already handled above, this sees zero or
                        // one; zero yields the text "empty event definition".
                        var unsupportedElement = catchEvent.EventDefinition.SingleOrDefault()?.GetReadableName(true) ?? "empty event definition";
                        var logMessage = $"Event based gateway '{eventBasedGateway.Id}' has invalid outgoing flow '{flow.Id}'." +
                                         $" {catchEvent.GetReadableName()} has unsupported {unsupportedElement}." +
                                         $" Event definition for {catchEvent.GetReadableName(true)} '{catchEvent.Id}' will be ignored.";
                        context.LogIssue(logMessage);
                        transition.AppendCommentary(logMessage);
                    }
                }
                else if (receiveTask != null && catchEvent == null)
                {
                    // A receive task always becomes a command trigger on the transition.
                    AddCommand(receiveTask, transition, context);
                }
            }
        }

        /// <summary>
        /// Добавление исходящего flow (InclusiveGateway)
        /// </summary>
        /// <param name="inclusiveGateway">Исходящий inclusive gateway</param>
        /// <param name="flow">исходящий gateway flow</param>
        /// <param name="context">Контекст преобразования</param>
        protected virtual void AddOutgoingFlowInclusiveGateway(TInclusiveGateway inclusiveGateway, TSequenceFlow flow, BpmnConverterContext context)
        {
            // The transition is created first, so the warnings below attach to it while the flow
            // is still added.
            var transition = CreateTransition(flow, context);
            var message = $"{inclusiveGateway.GetReadableName()}s are not fully supported. Outgoing flow " +
                          $"'{flow.Id}' will be added for '{inclusiveGateway.Id}', but behavior " +
                          $"may not be as expected.";

            // With three or more outgoing flows, the warning is always given.
            if (inclusiveGateway.Outgoing.Count > 2)
            {
                context.LogIssue(message);
                transition.CreateCommentary(message);
            }
            else if (inclusiveGateway.Outgoing.Count == 2)
            {
                // GetSequenceFlow can yield null here, and the null-conditional checks count such
                // an entry as neither the default nor conditional. With exactly two flows, no
                // warning is given only when one is the default and one has a condition. Example:
                // flow A is the default with no expression and flow B has an expression, so the
                // two counts are 1 and 1 and nothing is logged.
                var outgoingFlows = inclusiveGateway.Outgoing.Select(f => context.GetSequenceFlow(f.Name)).ToList();
                if (outgoingFlows.Count(f => f?.Id == inclusiveGateway.Default) != 1 ||
                    outgoingFlows.Count(f => f?.ConditionExpression != null) != 1)
                {
                    context.LogIssue(message);
                    transition.CreateCommentary(message);
                }
            }

            // Branches of an inclusive gateway with two or more outgoing flows start as parallel
            // branches; the default marking and the condition below are added on top of that.
            if (inclusiveGateway.Outgoing.Count > 1)
            {
                transition.ParallelStart();
            }

            // The default flow is marked Otherwise after ParallelStart and gets no condition.
            if (inclusiveGateway.Default == flow.Id)
            {
                transition.Otherwise();
                return;
            }

            AddCondition(inclusiveGateway, flow, context, transition);
        }

        /// <summary>
        /// Добавление исходящего flow (ComplexGateway)
        /// </summary>
        /// <param name="complexGateway">Исходящий complex gateway</param>
        /// <param name="flow">исходящий gateway flow</param>
        /// <param name="context">Контекст преобразования</param>
        protected virtual void AddOutgoingFlowComplexGateway(TComplexGateway complexGateway, TSequenceFlow flow, BpmnConverterContext context)
        {
            // A complex gateway is always reported, and its flow becomes a plain transition with
            // no condition or parallel marking, carrying the warning as commentary.
            var message = $"{complexGateway.GetReadableName()}s are not fully supported. Outgoing flow " +
                          $"'{flow.Id}' will be added for '{complexGateway.Id}', but behavior " +
                          $"may not be as expected.";

            context.LogIssue(message);

            var transition = CreateTransition(flow, context);
            transition.CreateCommentary(message);
        }

        /// <summary>
        /// Обновление входящего flow в gateway
        /// </summary>
        /// <param name="gateway">схящий gateway flow</param>
        /// <param name="flow">входящий gateway flow</param>
        /// <param name="context">Контекст преобразования</param>
        public void UpdateIncomingFlow(TGateway gateway, TSequenceFlow flow, BpmnConverterContext context)
        {
            // Dispatches on the same gateway types as AddOutgoingFlow; an unknown type is only
            // logged.
            switch (gateway)
            {
                case TExclusiveGateway exclusiveGateway:
                    UpdateIncomingFlowExclusiveGateway(exclusiveGateway, flow, context);
                    break;
                case TParallelGateway parallelGateway:
                    UpdateIncomingFlowParallelGateway(parallelGateway, flow, context);
                    break;
                case TEventBasedGateway eventBasedGateway:
                    UpdateIncomingFlowEventBasedGateway(eventBasedGateway, flow, context);
                    break;
                case TInclusiveGateway inclusiveGateway:
                    UpdateIncomingFlowInclusiveGateway(inclusiveGateway, flow, context);
                    break;
                case TComplexGateway complexGateway:
                    UpdateIncomingFlowComplexGateway(complexGateway, flow, context);
                    break;
                default:
                    context.LogIssue($"Unsupported gateway '{gateway.Id}' of type {gateway.GetType().Name}. Flow '{flow.Id}' won't be updated.");
                    break;
            }
        }

        /// <summary>
        /// Обновление входящего flow в exclusive gateway
        /// </summary>
        /// <param name="exclusiveGateway">схящий exclusive gateway flow</param>
        /// <param name="flow">входящий gateway flow</param>
        /// <param name="context">Контекст преобразования</param>
        protected virtual void UpdateIncomingFlowExclusiveGateway(TExclusiveGateway exclusiveGateway, TSequenceFlow flow, BpmnConverterContext context)
        {
            // нет необходимости обновлять обратные transitions
        }

        /// <summary>
        /// Обновление входящего flow в parallel gateway
        /// </summary>
        /// <param name="parallelGateway">схящий parallel gateway flow</param>
        /// <param name="flow">входящий gateway flow</param>
        /// <param name="context">Контекст преобразования</param>
        protected virtual void UpdateIncomingFlowParallelGateway(TParallelGateway parallelGateway, TSequenceFlow flow, BpmnConverterContext context)
        {
            // A single incoming flow needs no join. With two or more, each incoming transition is
            // marked ParallelFinalize, addressed through the builder by the flow's id.
            if (parallelGateway.Incoming.Count == 1)
                return;

            context.Builder.UpdateTransition(flow.Id).ParallelFinalize();
        }

        /// <summary>
        /// Обновление входящего flow в event based gateway
        /// </summary>
        /// <param name="eventBasedGateway">схящий event based gateway flow</param>
        /// <param name="flow">входящий gateway flow</param>
        /// <param name="context">Контекст преобразования</param>
        protected virtual void UpdateIncomingFlowEventBasedGateway(TEventBasedGateway eventBasedGateway, TSequenceFlow flow, BpmnConverterContext context)
        {
            // нет необходимости обновлять обратные transitions для этого компонента
        }

        /// <summary>
        /// Обновление входящего flow в inclusive gateway
        /// </summary>
        /// <param name="inclusiveGateway">схящий inclusive gateway flow</param>
        /// <param name="flow">входящий gateway flow</param>
        /// <param name="context">Контекст преобразования</param>
        protected virtual void UpdateIncomingFlowInclusiveGateway(TInclusiveGateway inclusiveGateway, TSequenceFlow flow, BpmnConverterContext context)
        {
            // нет необходимости обновлять обратные transitions для этого компонента
        }

        /// <summary>
        /// Обновление входящего flow в complex gateway
        /// </summary>
        /// <param name="complexGateway">схящий complex gateway flow</param>
        /// <param name="flow">входящий gateway flow</param>
        /// <param name="context">Контекст преобразования</param>
        protected virtual void UpdateIncomingFlowComplexGateway(TComplexGateway complexGateway, TSequenceFlow flow, BpmnConverterContext context)
        {
            // нет необходимости обновлять обратные transitions для этого компонента
        }

        /// <summary>
        /// Adds the flow's condition expression to an outgoing transition. A missing expression on
        /// a gateway with two or more outgoing flows, or an expression whose Text does not hold
        /// exactly one part, gives a transition with no condition. The warning is then put both on
        /// the transition and on its source activity.
        /// </summary>
        private static void AddCondition(TGateway gateway, TSequenceFlow flow, BpmnConverterContext context, ITransitionBuilder transitionBuilder)
        {
            if (flow.ConditionExpression == null && gateway.Outgoing.Count > 1)
            {
                var message = $"{gateway.GetReadableName()} '{gateway.Id}' has invalid outgoing flow '{flow.Id}'. Condition expression is" +
                              $" missing. Flow added without condition.";
                context.LogIssue(message);
                // UpdateActivity on the transition's From lets the same warning be appended to the
                // gateway activity as well.
                transitionBuilder
                    .AppendCommentary(message)
                    .UpdateActivity(transitionBuilder.Transition.From)
                    .AppendCommentary(message);
            }

            // When the gateway has only one outgoing flow, a missing expression is accepted
            // silently and the transition stays unconditional.
            if (flow.ConditionExpression == null)
            {
                return;
            }

            // Text holds the expression's text parts; both zero parts and two or more parts end
            // here without a condition.
            if (flow.ConditionExpression.Text.Length != 1)
            {
                var message = $"{gateway.GetReadableName()} '{gateway.Id}' has invalid outgoing flow '{flow.Id}'. Condition expression has" +
                              $" more than one expression. Flow added without condition.";
                context.LogIssue(message);
                transitionBuilder
                    .AppendCommentary(message)
                    .UpdateActivity(transitionBuilder.Transition.From)
                    .AppendCommentary(message);
                return;
            }

            // убираем префикс '=' при наличии
            var singleCondition = flow.ConditionExpression.Text.Single().Trim().TrimStart('=');

            // A single name such as "Approved" becomes a named condition. Anything else, such as
            // "x > 5", becomes an expression, and so do the literals "true" and "false", which the
            // regex alone would accept as names.
            if (singleCondition != "true" && singleCondition != "false" && _isConditionNameRegex.IsMatch(singleCondition))
            {
                transitionBuilder.Conditional().CreateCondition(singleCondition);
            }
            else
            {
                transitionBuilder.Conditional().CreateExpression(singleCondition);
            }
        }
    }
}
