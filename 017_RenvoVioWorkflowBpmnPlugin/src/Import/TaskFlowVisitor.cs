/*
 * Builds workflow transitions for sequence flows that leave a BPMN task, with one protected
 * virtual hook per task subtype so a derived visitor can change how one kind is handled. Each
 * outgoing hook creates its transition through AddOutgoingTransition. The receive-task hook also
 * adds a command, or adds nothing when the task belongs to an event-based gateway.
 * UpdateIncomingFlow dispatches the same way for flows entering a task, and all of its hooks are
 * empty by default.
 */
using RenvoVio.Workflow.BpmnPlugin.Model;
using RenvoVio.Workflow.Core.Model.Builder;

namespace RenvoVio.Workflow.BpmnPlugin.Import
{
    public class TaskFlowVisitor : BaseFlowVisitor
    {
        /// <summary>
        /// SequenceFlowVisitor calls this once for each sequence flow whose source is this task, so
        /// a task with three outgoing flows passes through here three times.
        /// </summary>
        public void AddOutgoingFlow(TTask task, TSequenceFlow flow, BpmnConverterContext context)
        {
            switch (task)
            {
                case TServiceTask serviceTask:
                    AddOutgoingFlowServiceTask(serviceTask, flow, context);
                    break;
                case TReceiveTask receiveTask:
                    AddOutgoingFlowReceiveTask(receiveTask, flow, context);
                    break;
                case TUserTask userTask:
                    AddOutgoingFlowUserTask(userTask, flow, context);
                    break;
                case TBusinessRuleTask businessRuleTask:
                    AddOutgoingFlowBusinessRuleTask(businessRuleTask, flow, context);
                    break;
                case TManualTask manualTask:
                    AddOutgoingFlowManualTask(manualTask, flow, context);
                    break;
                case TScriptTask scriptTask:
                    AddOutgoingFlowScriptTask(scriptTask, flow, context);
                    break;
                case TSendTask sendTask:
                    AddOutgoingFlowSendTask(sendTask, flow, context);
                    break;
                // The base TTask case must stay last; placed above the subtypes it would subsume
                // them, which the compiler rejects.
                case TTask genericTask:
                    AddOutgoingFlowGenericTask(genericTask, flow, context);
                    break;
            }
        }

        protected virtual void AddOutgoingFlowServiceTask(TServiceTask serviceTask, TSequenceFlow flow, BpmnConverterContext context)
        {
            AddOutgoingTransition(serviceTask, flow, context);
        }

        protected virtual void AddOutgoingFlowReceiveTask(TReceiveTask receiveTask, TSequenceFlow flow, BpmnConverterContext context)
        {
            // Such a task adds no transition for the flow; TaskNodeVisitor.AddReceiveTask applies
            // the same test and creates no activity for it.
            if (receiveTask.IsPartOfEventBasedGateway(context))
            {
                return;
            }
            var transitionBuilder = AddOutgoingTransition(receiveTask, flow, context);

            // Only the receive task gets a command on its transition; the other task kinds leave
            // their transition without one.
            AddCommand(receiveTask, transitionBuilder, context);
        }

        protected virtual void AddOutgoingFlowUserTask(TUserTask userTask, TSequenceFlow flow, BpmnConverterContext context)
        {
            AddOutgoingTransition(userTask, flow, context);
        }

        protected virtual void AddOutgoingFlowBusinessRuleTask(TBusinessRuleTask businessRuleTask, TSequenceFlow flow, BpmnConverterContext context)
        {
            AddOutgoingTransition(businessRuleTask, flow, context);
        }

        protected virtual void AddOutgoingFlowManualTask(TManualTask manualTask, TSequenceFlow flow, BpmnConverterContext context)
        {
            AddOutgoingTransition(manualTask, flow, context);
        }

        protected virtual void AddOutgoingFlowScriptTask(TScriptTask scriptTask, TSequenceFlow flow, BpmnConverterContext context)
        {
            AddOutgoingTransition(scriptTask, flow, context);
        }

        protected virtual void AddOutgoingFlowGenericTask(TTask genericTask, TSequenceFlow flow, BpmnConverterContext context)
        {
            AddOutgoingTransition(genericTask, flow, context);
        }

        protected virtual void AddOutgoingFlowSendTask(TSendTask sendTask, TSequenceFlow flow, BpmnConverterContext context)
        {
            AddOutgoingTransition(sendTask, flow, context);
        }

        /// <summary>
        /// Shared by all outgoing hooks. It creates one transition for the flow and returns its
        /// builder so a caller such as the receive-task hook can extend it.
        /// </summary>
        private ITransitionBuilder AddOutgoingTransition(TTask task, TSequenceFlow flow, BpmnConverterContext context)
        {
            var transitionBuilder = CreateTransition(flow, context);
            // More than one outgoing flow means the task forks, so each of its transitions is
            // marked as a parallel start; with an Outgoing.Count of 1 the transition stays
            // ordinary.
            if (task.Outgoing.Count > 1)
            {
                transitionBuilder.ParallelStart();
            }
            return transitionBuilder;
        }

        /// <summary>
        /// Called for each flow whose target is this task, after both endpoints were found; the
        /// dispatch order follows AddOutgoingFlow.
        /// </summary>
        public void UpdateIncomingFlow(TTask task, TSequenceFlow flow, BpmnConverterContext context)
        {
            switch (task)
            {
                case TServiceTask serviceTask:
                    UpdateIncomingFlowServiceTask(serviceTask, flow, context);
                    break;
                case TReceiveTask receiveTask:
                    UpdateIncomingFlowReceiveTask(receiveTask, flow, context);
                    break;
                case TUserTask userTask:
                    UpdateIncomingFlowUserTask(userTask, flow, context);
                    break;
                case TBusinessRuleTask businessRuleTask:
                    UpdateIncomingFlowBusinessRuleTask(businessRuleTask, flow, context);
                    break;
                case TManualTask manualTask:
                    UpdateIncomingFlowManualTask(manualTask, flow, context);
                    break;
                case TScriptTask scriptTask:
                    UpdateIncomingFlowScriptTask(scriptTask, flow, context);
                    break;
                case TSendTask sendTask:
                    UpdateIncomingFlowSendTask(sendTask, flow, context);
                    break;
                case TTask genericTask:
                    UpdateIncomingFlowGenericTask(genericTask, flow, context);
                    break;
            }
        }

        /// <summary>
        /// The incoming hooks do nothing unless a derived visitor overrides one of them.
        /// </summary>
        protected virtual void UpdateIncomingFlowServiceTask(TServiceTask serviceTask, TSequenceFlow flow, BpmnConverterContext context)
        {
        }

        protected virtual void UpdateIncomingFlowReceiveTask(TReceiveTask receiveTask, TSequenceFlow flow, BpmnConverterContext context)
        {
        }

        protected virtual void UpdateIncomingFlowUserTask(TUserTask userTask, TSequenceFlow flow, BpmnConverterContext context)
        {
        }

        protected virtual void UpdateIncomingFlowBusinessRuleTask(TBusinessRuleTask businessRuleTask, TSequenceFlow flow, BpmnConverterContext context)
        {
        }

        protected virtual void UpdateIncomingFlowManualTask(TManualTask manualTask, TSequenceFlow flow, BpmnConverterContext context)
        {
        }

        protected virtual void UpdateIncomingFlowScriptTask(TScriptTask scriptTask, TSequenceFlow flow, BpmnConverterContext context)
        {
        }

        protected virtual void UpdateIncomingFlowSendTask(TSendTask sendTask, TSequenceFlow flow, BpmnConverterContext context)
        {
        }

        protected virtual void UpdateIncomingFlowGenericTask(TTask genericTask, TSequenceFlow flow, BpmnConverterContext context)
        {
        }
    }
}
