using RenvoVio.Workflow.BpmnPlugin.Model;
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Core.Model.Builder;

namespace RenvoVio.Workflow.BpmnPlugin.Import
{
    /// <summary>
    /// Creates the scheme activity for each gateway and marks its type; the Extensions methods are
    /// empty hooks for subclasses to read extension elements.
    /// </summary>
    public class GatewayNodeVisitor : BaseNodeVisitor
    {
        /// <summary>
        /// Добавление gateway
        /// </summary>
        /// <param name="gateway">Gateway</param>
        /// <param name="context">Контекст преобразования</param>
        public void AddGateway(TGateway gateway, BpmnConverterContext context)
        {
            switch (gateway)
            {
                case TExclusiveGateway exclusiveGateway:
                    AddExclusiveGateway(exclusiveGateway, context);
                    break;
                case TParallelGateway parallelGateway:
                    AddParallelGateway(parallelGateway, context);
                    break;
                case TEventBasedGateway eventBasedGateway:
                    AddEventBasedGateway(eventBasedGateway, context);
                    break;
                case TInclusiveGateway inclusiveGateway:
                    AddInclusiveGateway(inclusiveGateway, context);
                    break;
                case TComplexGateway complexGateway:
                    AddComplexGateway(complexGateway, context);
                    break;
                default:
                    context.LogIssue($"Unsupported gateway '{gateway.Id}' of type {gateway.GetType().Name}. Element will be ignored.");
                    break;
            }
        }

        /// <summary>
        /// Добавление exclusive gateway
        /// </summary>
        /// <param name="exclusiveGateway">Exclusive gateway</param>
        /// <param name="context">Контекст преобразования</param>
        protected virtual void AddExclusiveGateway(TExclusiveGateway exclusiveGateway, BpmnConverterContext context)
        {
            var gatewayActivity = CreateActivity(exclusiveGateway, context);

            // An exclusive gateway with one outgoing flow gets no custom type mark, so it stays an
            // ordinary activity.
            if (exclusiveGateway.Outgoing.Count > 1)
            {
                gatewayActivity.CreateOrUpdateAnnotation(FormBase.CustomTypeAnnotationName, "BpmnExclusiveGateway");
            }

            AddExclusiveGatewayExtensions(gatewayActivity, exclusiveGateway, exclusiveGateway.ExtensionElements, context);
        }

        /// <summary>
        /// Добавление расширений для exclusive gateway
        /// </summary>
        /// <param name="activityBuilder">Builder для извещения</param>
        /// <param name="exclusiveGateway">Exclusive gateway</param>
        /// <param name="extensionElements">Расширения</param>
        /// <param name="context">Контекст преобразования</param>
        protected virtual void AddExclusiveGatewayExtensions(IActivityBuilder activityBuilder, TExclusiveGateway exclusiveGateway, TExtensionElements extensionElements, BpmnConverterContext context)
        {
        }

        /// <summary>
        /// Добавление parallel gateway
        /// </summary>
        /// <param name="parallelGateway">Parallel gateway</param>
        /// <param name="context">Контекст преобразования</param>
        protected virtual void AddParallelGateway(TParallelGateway parallelGateway, BpmnConverterContext context)
        {
            var gatewayActivity = CreateActivity(parallelGateway, context);

            // Parallel gateways are always marked, whatever their flow count, since the mark also
            // covers joins.
            gatewayActivity.CreateOrUpdateAnnotation(FormBase.CustomTypeAnnotationName, "BpmnParallelGateway");

            AddParallelGatewayExtensions(gatewayActivity, parallelGateway, parallelGateway.ExtensionElements, context);
        }

        /// <summary>
        /// Добавление расширений для parallel gateway
        /// </summary>
        /// <param name="activityBuilder">Builder для извещения</param>
        /// <param name="parallelGateway">Parallel gateway</param>
        /// <param name="extensionElements">Расширения</param>
        /// <param name="context">Контекст преобразования</param>
        protected virtual void AddParallelGatewayExtensions(IActivityBuilder activityBuilder, TParallelGateway parallelGateway, TExtensionElements extensionElements, BpmnConverterContext context)
        {
        }

        /// <summary>
        /// Добавление event based gateway
        /// </summary>
        /// <param name="eventBasedGateway">Event based gateway</param>
        /// <param name="context">Контекст преобразования</param>
        protected virtual void AddEventBasedGateway(TEventBasedGateway eventBasedGateway, BpmnConverterContext context)
        {
            var gatewayActivity = CreateActivity(eventBasedGateway, context);

            AddEventBasedGatewayExtensions(gatewayActivity, eventBasedGateway, eventBasedGateway.ExtensionElements, context);
        }

        /// <summary>
        /// Добавление расширений для event based gateway
        /// </summary>
        /// <param name="activityBuilder">Builder для извещения</param>
        /// <param name="eventBasedGateway">Event based gateway</param>
        /// <param name="extensionElements">Расширения</param>
        /// <param name="context">Контекст преобразования</param>
        protected virtual void AddEventBasedGatewayExtensions(IActivityBuilder activityBuilder, TEventBasedGateway eventBasedGateway, TExtensionElements extensionElements, BpmnConverterContext context)
        {
        }

        /// <summary>
        /// Добавление inclusive gateway
        /// </summary>
        /// <param name="inclusiveGateway">Inclusive gateway</param>
        /// <param name="context">Контекст преобразования</param>
        protected virtual void AddInclusiveGateway(TInclusiveGateway inclusiveGateway, BpmnConverterContext context)
        {
            var gatewayActivity = CreateActivity(inclusiveGateway, context);

            AddInclusiveGatewayExtensions(gatewayActivity, inclusiveGateway, inclusiveGateway.ExtensionElements, context);
        }

        /// <summary>
        /// Добавление расширений для inclusive gateway
        /// </summary>
        /// <param name="activityBuilder">Builder для извещения</param>
        /// <param name="inclusiveGateway">Inclusive gateway</param>
        /// <param name="extensionElements">Расширения</param>
        /// <param name="context">Контекст преобразования</param>
        protected virtual void AddInclusiveGatewayExtensions(IActivityBuilder activityBuilder, TInclusiveGateway inclusiveGateway, TExtensionElements extensionElements, BpmnConverterContext context)
        {
        }

        /// <summary>
        /// Добавление complex gateway
        /// </summary>
        /// <param name="complexGateway">Complex gateway</param>
        /// <param name="context">Контекст преобразования</param>
        protected virtual void AddComplexGateway(TComplexGateway complexGateway, BpmnConverterContext context)
        {
            // The message is both logged and kept as a commentary on the activity, so the
            // limitation also shows in the scheme.
            var message = $"{complexGateway.GetReadableName()}s are not fully supported. Ordinary activity will be added for {complexGateway.GetReadableName(true)} '{complexGateway.Id}'.";
            context.LogIssue(message);

            var complexGatewayActivity = CreateActivity(complexGateway, context);

            complexGatewayActivity.CreateCommentary(message);
        }
    }
}
