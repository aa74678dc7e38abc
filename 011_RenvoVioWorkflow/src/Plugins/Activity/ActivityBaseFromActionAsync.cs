/*
 * Wraps an asynchronous action delegate so the workflow engine can list and run it as an activity.
 * Create takes an enum value, a form template, the delegate, an optional function that supplies
 * extra parameter definitions, and an optional disable provider. The engine reads Parameters and
 * Disabled, then calls PreExecutionAsync and ExecutionAsync; only the execution step runs the
 * delegate. Setting Parameters or Disabled throws, because both are derived on every read.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Plugins.CustomWorkflowProviders;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Plugins.Activity
{
    public class ActivityBaseFromActionAsync : ActivityBase
    {
        private System.Func<List<CodeActionParameterDefinition>> _getFormatsFunc;
        private readonly IDisableProvider _disableProvider;

        /// <summary>
        /// With no provider this is always false; otherwise the provider is asked on every read, so
        /// the activity can be switched off without being rebuilt.
        /// </summary>
        public override bool Disabled
        {
            get => _disableProvider != null && _disableProvider.Disabled;
            set => throw new NotImplementedException();
        }

        /// <summary>
        /// The enum value's name becomes both Type and Title, the template is stored as given, and
        /// the description gets a prefix, so "invoices" becomes "The action for invoices".
        /// </summary>
        public static ActivityBase Create<TEnum>(TEnum actionName, string template, ActionAsyncDelegate actionAsync, Func<List<CodeActionParameterDefinition>> formats, string description, IDisableProvider disableProvider) where TEnum : struct
        {
            var name = HelperEnum.GetName(actionName);
            description = $"The action for {description}";

            return new ActivityBaseFromActionAsync(name, name, template, description, actionAsync, formats, disableProvider);
        }

        internal ActivityBaseFromActionAsync(string type, string title, string template, string description, ActionAsyncDelegate actionAsync, Func<List<CodeActionParameterDefinition>> formats, IDisableProvider disableProvider)
            : base(null)
        {
            Type = type;
            Title = title;
            Description = description;
            Image = "";
            Template = template;
            ActionAsync = actionAsync;
            _disableProvider = disableProvider;
            _getFormatsFunc = formats;
        }

        private ActionAsyncDelegate ActionAsync { get; }

        /// <summary>
        /// A new list is built on each read: base parameters first, then whatever the formats
        /// function returns at that moment. When no function was given, only the base parameters
        /// are returned.
        /// </summary>
        public override List<CodeActionParameterDefinition> Parameters
        {
            get
            {
                var parameters = new List<CodeActionParameterDefinition>();
                parameters.AddRange(base.Parameters);

                var formats = _getFormatsFunc != null ? _getFormatsFunc() : new List<CodeActionParameterDefinition>();
                parameters.AddRange(formats);
                return parameters;
            }
            set => throw new NotImplementedException();
        }

        public override BaseTemplate BaseTemplate => BaseTemplate.JsonForm;

        /// <summary>
        /// The cancellation token is handed to the delegate. ConfigureAwait(false) lets the
        /// continuation run without returning to the caller's synchronization context.
        /// </summary>
        public override async Task ExecutionAsync(WorkflowRuntime runtime, ProcessInstance processInstance, Dictionary<string, string> parameters, CancellationToken token)
        {
            await ActionAsync(processInstance, runtime, parameters, token).ConfigureAwait(false);
        }

        /// <summary>
        /// These activities need no pre-execution step, so the task completes at once.
        /// </summary>
        public override async Task PreExecutionAsync(WorkflowRuntime runtime, ProcessInstance processInstance, Dictionary<string, string> parameters, CancellationToken token)
        {
        }
    }
}
