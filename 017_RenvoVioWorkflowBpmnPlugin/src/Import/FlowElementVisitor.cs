/*
 * Routes each parsed BPMN flow element by its runtime type to the visitor for its kind. Tasks,
 * gateways, events, subprocesses and call activities each have their own visitor, and all of them
 * come in through the constructor. Sequence flows produce nothing here. Any other element type is
 * only logged and is left out of the result.
 */
using RenvoVio.Workflow.BpmnPlugin.Model;

namespace RenvoVio.Workflow.BpmnPlugin.Import
{
    internal sealed class FlowElementVisitor : BaseVisitor
    {
        private readonly TaskNodeVisitor _taskNodeVisitor;
        private readonly GatewayNodeVisitor _gatewayNodeVisitor;
        private readonly EventNodeVisitor _eventNodeVisitor;
        private readonly SubprocessNodeVisitor _subprocessNodeVisitor;
        private readonly CallActivityNodeVisitor _callActivityNodeVisitor;

        public FlowElementVisitor(TaskNodeVisitor taskNodeVisitor, GatewayNodeVisitor gatewayNodeVisitor, EventNodeVisitor eventNodeVisitor, SubprocessNodeVisitor subprocessNodeVisitor, CallActivityNodeVisitor callActivityNodeVisitor)
        {
            _taskNodeVisitor = taskNodeVisitor;
            _gatewayNodeVisitor = gatewayNodeVisitor;
            _eventNodeVisitor = eventNodeVisitor;
            _subprocessNodeVisitor = subprocessNodeVisitor;
            _callActivityNodeVisitor = callActivityNodeVisitor;
        }

        /// <summary>
        /// Добавление flowElement
        /// </summary>
        /// <param name="flowElement">flowElement</param>
        /// <param name="context">Контекст преобразования</param>
        public void AddFlowElement(TFlowElement flowElement, BpmnConverterContext context)
        {
            // Cases are tested top to bottom, so an element whose type matches more than one case
            // goes to the first matching visitor.
            switch (flowElement)
            {
                case TTask task:
                    _taskNodeVisitor.AddTask(task, context);
                    break;
                case TGateway gateway:
                    _gatewayNodeVisitor.AddGateway(gateway, context);
                    break;
                case TEvent evt:
                    _eventNodeVisitor.AddEvent(evt, context);
                    break;
                case TSubProcess subprocess:
                    _subprocessNodeVisitor.AddSubprocessActivity(subprocess, context);
                    break;
                case TCallActivity callActivity:
                    _callActivityNodeVisitor.AddCallActivity(callActivity, context);
                    break;
                // Sequence flows are skipped without logging an issue, unlike unknown types in the
                // default case.
                case TSequenceFlow _:
                    break;
                default:
                    AddUnsupported(flowElement, context);
                    break;
            }
        }

        /// <summary>
        /// Only records an issue naming the element's id and its concrete type; no activity is
        /// built, so the element does not appear in the converted workflow.
        /// </summary>
        private static void AddUnsupported(TFlowElement bpmnFlowElement, BpmnConverterContext context)
        {
            context.LogIssue($"Unsupported flow element '{bpmnFlowElement.Id}' of type {bpmnFlowElement.GetType().Name}. Element will be ignored.");
        }
    }
}
