/*
 * Shows a process's form again after its scheme changes. It loads the process instance with its
 * system and persisted parameters, then re-runs the Show Form step of the current activity. If
 * that activity has the Show Form custom type, it runs through the registered custom activity with
 * its substituted annotations as parameters. Otherwise each ShowForm action implementation of the
 * activity runs through the runtime's action provider. The process parameters are saved last, so
 * the rebuilt form list is stored.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

using RenvoVio.Workflow.Core.CodeActions;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Plugins.FormsPlugin.Elements;

namespace RenvoVio.Workflow.Plugins.FormsPlugin.Providers;

internal static class SchemeUpdater
{
    public static async Task UpdateFormsAsync(
        WorkflowRuntime runtime,
        SchemaWasChangedEventArgs args,
        Func<bool> getDisabled,
        CancellationToken token)
    {
        // When the plugin reports itself disabled, nothing is loaded or saved.
        if (getDisabled())
        {
            return;
        }

        var processInstance = await runtime.Builder.GetProcessInstanceAsync(args.ProcessId);
        // Both parameter sets are filled before any substitution or form handling reads from the
        // instance.
        await runtime.PersistenceProvider.FillSystemProcessParametersAsync(processInstance);
        await runtime.PersistenceProvider.FillPersistedProcessParametersAsync(processInstance);
        var parametersDictionary = new Dictionary<string, string>();

        if (processInstance.CurrentActivity.CustomType == ShowForm.CustomType)
        {
            // A null CustomActivities collection and a missing Show Form entry both end in the
            // same exception.
            var customActivity = runtime.CustomActivities?.FirstOrDefault(c => c.Type == ShowForm.CustomType)
                                 ?? throw new Exception($"Custom activity {ShowForm.CustomType} not found");

            foreach (var annotation in processInstance.CurrentActivity.Annotations)
            {
                // Only Item1, the substituted text, is kept; a repeated annotation name would make
                // Dictionary.Add throw.
                var parameterValue = (await SubstitutionsProcessor.SubstituteAsync(annotation.JsonValue, processInstance)).Item1;
                parametersDictionary.Add(annotation.Name, parameterValue);
            }

            await customActivity.ExecutionAsync(runtime, processInstance, parametersDictionary, token);
        }
        else
        {
            // An activity without ShowForm implementations runs nothing here, but its parameters
            // are still saved.
            foreach (var implementation in processInstance.CurrentActivity.Implementation
                         .Where(i => i.ActionName == FormsActionProvider.ActionShowForm))
            {
                var parameter = (await SubstitutionsProcessor.SubstituteAsync(implementation.ActionParameter, processInstance)).Item1;
                await runtime.ActionProvider.ExecuteActionAsync(implementation.ActionName, processInstance, runtime, parameter, token);
            }
        }

        await runtime.PersistenceProvider.SavePersistenceParametersAsync(processInstance);
    }
}
