/*
 * Defines the Show Form designer activity, which converts its string parameter map into
 * FormSettings and hands them to FormsActionProvider.ShowFormAsync. That call records the form for
 * the activity and starts its draft. Its type string equals the action name the provider
 * registers, which is what SchemeUpdater compares to pick this activity out. Pre-execution does
 * nothing and cycle transitions are disallowed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Utils;
using RenvoVio.Workflow.Plugins.FormsPlugin.Providers;

namespace RenvoVio.Workflow.Plugins.FormsPlugin.Elements
{
    /// <summary>
    /// Represents 'Show Form' custom activity.
    /// </summary>
    /// <seealso cref="RenvoVio.Workflow.Core.ActivityBase" />
    internal class ShowForm
        : FormsActivityBase
    {
        /// <summary>
        /// The custom type of 'Show Form' custom activity.
        /// </summary>
        public const string CustomType = FormsActionProvider.ActionShowForm;

        /// <inheritdoc />
        public override string Type => CustomType; //custom elements need type

        /// <inheritdoc />
        public override string Template => "customforms_formsplugin_showform";

        /// <inheritdoc />
        public override string Title => "Show Form";

        /// <inheritdoc />
        public override string Description => "Show Form.";

        /// <inheritdoc />
        public override bool AllowCycleTransition => false;

        /// <inheritdoc />
        public override Dictionary<string, object> DefaultValues => new Dictionary<string, object>
        {
            {"Name", "Show Form"},
            {"State", "Show Form"}
        };

        public override async Task ExecutionAsync(WorkflowRuntime runtime, ProcessInstance processInstance, Dictionary<string, string> parameters,
            CancellationToken token)
        {
            // ConvertToType maps the named parameters onto FormSettings; a null result stops
            // execution with an exception, so no form entry or draft is created.
            var job = parameters.ConvertToType<FormSettings>()
                      ?? throw new Exception("Form settings are not provided");

            await FormsActionProvider.ShowFormAsync(processInstance, runtime, job, token);
        }

        /// <summary>
        /// No work happens before execution; an already completed task is returned.
        /// </summary>
        public override Task PreExecutionAsync(WorkflowRuntime runtime, ProcessInstance processInstance,
            Dictionary<string, string> parameters,
            CancellationToken token) => Task.CompletedTask;

        public ShowForm(Func<bool> getDisabled) : base(getDisabled)
        {
        }
    }
}
