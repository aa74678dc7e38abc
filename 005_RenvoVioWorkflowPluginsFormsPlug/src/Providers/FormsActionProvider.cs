/*
 * Exposes one asynchronous workflow action, FormsPlugin.ShowForm, to the runtime.
 * ExecuteActionAsync looks the name up in an immutable table and invokes ShowForm, which
 * deserializes the JSON parameter into FormSettings and calls ShowFormAsync. The ShowForm activity
 * also calls ShowFormAsync directly. That method clears the executing activity's form from the
 * process's form list, adds the new one, saves the list, then initializes a draft. No conditions
 * are offered: IsConditionAsync returns false and GetConditions returns an empty list.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;

using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Plugins.FormsPlugin.Providers
{
    internal class FormsActionProvider : IWorkflowActionProvider
    {
        public const string ActionShowForm = "FormsPlugin.ShowForm";

        /// <summary>
        /// Filled once in the constructor and never changed, so IsActionAsync, GetActions and
        /// ExecuteActionAsync all see the same set of names.
        /// </summary>
        private readonly ImmutableDictionary<string, Func<ProcessInstance, WorkflowRuntime, string, CancellationToken, Task>> _asyncActions;

        internal FormsActionProvider()
        {
            _asyncActions =
                new Dictionary<string, Func<ProcessInstance, WorkflowRuntime, string, CancellationToken, Task>>
                {
                    {ActionShowForm, ShowForm}
                }.ToImmutableDictionary();
        }

        public void ExecuteAction(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter)
        {
            throw new NotImplementedException();
        }

        public async Task ExecuteActionAsync(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter, CancellationToken token)
        {
            // An unregistered name throws NotImplementedException rather than doing nothing.
            if (!_asyncActions.TryGetValue(name, out var action))
            {
                throw new NotImplementedException();
            }

            await action(processInstance, runtime, actionParameter, token);
        }

        public bool ExecuteCondition(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter)
        {
            throw new NotImplementedException();
        }

        public Task<bool> ExecuteConditionAsync(string name, ProcessInstance processInstance, WorkflowRuntime runtime, string actionParameter, CancellationToken token)
        {
            throw new NotImplementedException();
        }

        public bool IsActionAsync(string name, string schemeCode)
        {
            return _asyncActions.ContainsKey(name);
        }

        public bool IsConditionAsync(string name, string schemeCode)
        {
            return false;
        }

        public List<string> GetActions(string schemeCode, NamesSearchType namesSearchType)
        {
            // Scheme code and search type are ignored; every scheme gets the same list of names.
            return _asyncActions.Keys.ToList();
        }

        public List<string> GetConditions(string schemeCode, NamesSearchType namesSearchType)
        {
            return new List<string>();
        }

        public async Task ShowForm(ProcessInstance processInstance, WorkflowRuntime runtime, string parameters, CancellationToken token)
        {
            // A JSON null literal deserializes to null and becomes an exception here; malformed
            // JSON makes Newtonsoft throw first.
            var job = JsonConvert.DeserializeObject<FormSettings>(parameters)
                      ?? throw new Exception("Form settings are not provided");

            await ShowFormAsync(processInstance, runtime, job, token);
        }

        public static async Task ShowFormAsync(ProcessInstance processInstance, WorkflowRuntime runtime, FormSettings formSettings, CancellationToken token)
        {
            // ExecutedActivity is used when set, otherwise CurrentActivity, so the form is keyed
            // to the activity that just ran.
            var executedActivityName = processInstance.ExecutedActivity?.Name ?? processInstance.CurrentActivity.Name;
            var formsRuntimeApi = runtime.GetFormsRuntimeApi();

            // A process with no stored forms yet starts from an empty collection.
            var oldProcessForms =
                     await formsRuntimeApi.GetProcessFormsAsync(processInstance)
                     ?? new ProcessParameterForms();
            // Called before AddForm, so an earlier form recorded under this activity name is
            // cleared before the new one is added.
            oldProcessForms.CleanupForms(executedActivityName);
            var newProcessForm = new ProcessParameterForm
            {
                ActivityName = executedActivityName,
                FormSettings = formSettings
            };

            oldProcessForms.AddForm(newProcessForm);
            await formsRuntimeApi.SetProcessFormsAsync(processInstance, oldProcessForms);

            // The draft is set up only after the updated list is saved, using the same form object
            // that was added to it.
            await formsRuntimeApi.InitDraftAsync(processInstance, newProcessForm);
        }
    }
}
