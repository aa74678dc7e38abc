/*
 * Creates one workflow activity per BPMN task by dispatching on the task subtype to protected
 * virtual hooks. Service tasks get a custom type annotation and implementation entries taken from
 * a known vendor attribute or the standard implementation attribute. Generic tasks get a plain
 * activity, and receive tasks get one unless they belong to an event-based gateway. User, business
 * rule, manual, script and send tasks become ordinary activities with a logged issue and a
 * commentary saying so. The empty extension hooks let a derived visitor read extension elements.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using RenvoVio.Workflow.BpmnPlugin.Elements;
using RenvoVio.Workflow.BpmnPlugin.Model;
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Core.Model.Builder;

namespace RenvoVio.Workflow.BpmnPlugin.Import
{
    public class TaskNodeVisitor : BaseNodeVisitor
    {
        /// <summary>
        /// The first entry of the task's AnyAttribute list whose name appears here supplies the
        /// implementation; the order of the task's attributes decides, not the order of this list.
        /// </summary>
        protected readonly ImmutableList<string> _knownImplementationAttributes = ImmutableList.Create(
            "camunda:topic", "camunda:delegateExpression");

        /// <summary>
        /// Implementation values that name no concrete implementation, so a task carrying one of
        /// them gets no implementation entries.
        /// </summary>
        protected readonly ImmutableList<String> _knownDefaultImplementations = ImmutableList.Create(
            "##WebService", "##unspecified");

        public void AddTask(TTask task, BpmnConverterContext context)
        {
            switch (task)
            {
                case TServiceTask serviceTask:
                    AddServiceTask(serviceTask, context);
                    break;
                case TReceiveTask receiveTask:
                    AddReceiveTask(receiveTask, context);
                    break;
                case TUserTask userTask:
                    AddUserTask(userTask, context);
                    break;
                case TBusinessRuleTask businessRuleTask:
                    AddBusinessRuleTask(businessRuleTask, context);
                    break;
                case TManualTask manualTask:
                    AddManualTask(manualTask, context);
                    break;
                case TScriptTask scriptTask:
                    AddScriptTask(scriptTask, context);
                    break;
                case TSendTask sendTask:
                    AddSendTask(sendTask, context);
                    break;
                case TTask genericTask:
                    AddGenericTask(genericTask, context);
                    break;
            }
        }

        protected virtual void AddServiceTask(TServiceTask serviceTask, BpmnConverterContext context)
        {
            var activityBuilder = CreateActivity(serviceTask, context);
            activityBuilder.CreateOrUpdateAnnotation(RenvoVio.Workflow.Core.FormBase.CustomTypeAnnotationName, ServiceTaskActivity.CustomType);

            // A matching vendor attribute wins over serviceTask.Implementation. The standard value
            // is used only when AnyAttribute is null, none of its names match, or the match has a
            // null value.
            var implementation = (serviceTask.AnyAttribute?.FirstOrDefault(x => _knownImplementationAttributes.Contains(x.Name))?.Value)
                                 ?? serviceTask.Implementation;

            if (!string.IsNullOrWhiteSpace(implementation))
            {
                // The comparison is exact and case-sensitive against both default values.
                if (_knownDefaultImplementations.All(x => x != implementation))
                {
                    AddServiceTaskImplementation(activityBuilder, serviceTask, implementation, context);
                }
            }

            // Runs whether or not an implementation was found.
            AddServiceTaskExtensions(activityBuilder, serviceTask, serviceTask.ExtensionElements, context);
        }

        protected virtual void AddServiceTaskImplementation(IActivityBuilder activityBuilder, TServiceTask serviceTask, string implementation, BpmnConverterContext context)
        {
            // A comma-separated value yields one implementation per part, in order, each trimmed;
            // for example, "a, b" adds "a" and then "b".
            var splitImplementations = implementation.Split(',').Select(x => x.Trim());
            foreach (var splitImplementation in splitImplementations)
            {
                activityBuilder.CreateImplementationAtEnd(splitImplementation);
            }
        }

        protected virtual void AddServiceTaskExtensions(IActivityBuilder activityBuilder, TServiceTask serviceTask, TExtensionElements extensionElements, BpmnConverterContext context)
        {
        }

        protected virtual void AddReceiveTask(TReceiveTask receiveTask, BpmnConverterContext context)
        {
            // A receive task in an event-based gateway gets no activity, and TaskFlowVisitor skips
            // its outgoing flows under the same test.
            if (receiveTask.IsPartOfEventBasedGateway(context))
            {
                return;
            }
            var activityBuilder = CreateActivity(receiveTask, context);

            AddReceiveTaskExtensions(activityBuilder, receiveTask, receiveTask.ExtensionElements, context);
        }

        protected virtual void AddReceiveTaskExtensions(IActivityBuilder activityBuilder, TReceiveTask receiveTask, TExtensionElements extensionElements, BpmnConverterContext context)
        {
        }

        protected virtual void AddUserTask(TUserTask userTask, BpmnConverterContext context)
        {
            AddNotSupportedTask(userTask, context);
        }

        protected virtual void AddBusinessRuleTask(TBusinessRuleTask businessRuleTask, BpmnConverterContext context)
        {
            AddNotSupportedTask(businessRuleTask, context);
        }

        protected virtual void AddManualTask(TManualTask manualTask, BpmnConverterContext context)
        {
            AddNotSupportedTask(manualTask, context);
        }

        protected virtual void AddScriptTask(TScriptTask scriptTask, BpmnConverterContext context)
        {
            AddNotSupportedTask(scriptTask, context);
        }

        protected virtual void AddSendTask(TSendTask sendTask, BpmnConverterContext context)
        {
            AddNotSupportedTask(sendTask, context);
        }

        /// <summary>
        /// A task of no recognised subtype is imported as a plain activity without any logged
        /// issue.
        /// </summary>
        protected virtual void AddGenericTask(TTask task, BpmnConverterContext context)
        {
            CreateActivity(task, context);
        }

        private void AddNotSupportedTask(TTask task, BpmnConverterContext context)
        {
            // The same message is recorded both in the context's issue log and as the new
            // activity's commentary.
            var message = $"{task.GetReadableName(false)}s is not fully supported. Ordinary activity will be added for {task.GetReadableName(true)} '{task.Id}'.";
            context.LogIssue(message);

            var activityBuilder = CreateActivity(task, context);
            activityBuilder.CreateCommentary(message);
        }
    }
}
