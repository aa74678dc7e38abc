/*
 * Wraps a synchronous action delegate so the workflow engine can list and run it as an activity.
 * Create builds the activity from an enum value, a delegate, an optional function that supplies
 * extra parameter definitions, and an optional disable provider. The engine then reads Parameters
 * and Disabled, and calls PreExecutionAsync and ExecutionAsync; only the execution step runs the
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
    public class ActivityBaseFromAction : ActivityBase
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
        /// The enum value's name becomes both Type and Title, and the description gets a prefix, so
        /// "invoices" becomes "The action for invoices".
        /// </summary>
        public static ActivityBase Create<TEnum>(TEnum actionName, ActionDelegate action, Func<List<CodeActionParameterDefinition>> formats, string description, IDisableProvider disableProvider) where TEnum : struct
        {
            var name = HelperEnum.GetName(actionName);
            description = $"The action for {description}";

            return new ActivityBaseFromAction(name, name, description, action, formats, disableProvider);
        }

        internal ActivityBaseFromAction(string type, string title, string description, ActionDelegate action, Func<List<CodeActionParameterDefinition>> formats, IDisableProvider disableProvider)
            : base(null)
        {
            _disableProvider = disableProvider;
            Type = type;
            Title = title;
            Description = description;
            Image = "";
            Action = action;
            _getFormatsFunc = formats;
        }

        private ActionDelegate Action { get; }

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
        /// The delegate runs to completion on the calling thread before the task finishes, and the
        /// token is not passed to it.
        /// </summary>
        public override async Task ExecutionAsync(WorkflowRuntime runtime, ProcessInstance processInstance, Dictionary<string, string> parameters, CancellationToken token)
        {
            Action(processInstance, runtime, parameters);
        }

        /// <summary>
        /// These activities need no pre-execution step, so the task completes at once.
        /// </summary>
        public override async Task PreExecutionAsync(WorkflowRuntime runtime, ProcessInstance processInstance, Dictionary<string, string> parameters, CancellationToken token)
        {
        }
    }
}
