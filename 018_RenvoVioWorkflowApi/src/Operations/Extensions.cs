/*
 * Writes one persistent parameter of a process instance outside a normal transition. The process
 * is first marked Running, and then its stored value for the parameter and its system parameters
 * are loaded. The new value is set with the persistence purpose and only that parameter is saved.
 * A finally block then returns the process to an idled or finalized status based on its current
 * activity, even when loading or saving throws.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using RenvoVio.Workflow.Api.Builder;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Api.Services;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Runtime.Shutdown;
using Environment = System.Environment;
using ParameterPurpose = RenvoVio.Workflow.Core.Model.ParameterPurpose;
using ProcessInstance = RenvoVio.Workflow.Core.Model.ProcessInstance;
using ProcessStatus = RenvoVio.Workflow.Core.Persistence.ProcessStatus;

namespace RenvoVio.Workflow.Api.Operations;

internal static class Extensions
{
    /// <summary>
    /// Sets a single persistent process parameter.
    /// </summary>
    /// <param name="runtime">
    /// The workflow runtime instance.
    /// </param>
    /// <param name="processInstance">
    /// The process instance.
    /// </param>
    /// <param name="parameterName">
    /// The parameter name.
    /// </param>
    /// <param name="parameterValue">
    /// The parameter value.
    /// </param>
    internal static async Task SetSinglePersistentProcessParameterAsync(
        this WorkflowRuntime runtime,
        ProcessInstance processInstance,
        String parameterName,
        Object parameterValue)
    {
        // The watcher is held for the whole method and disposed when it returns or throws.
        using var _ = new ShutdownWatcher(runtime.ShutdownManager);
        // This runs before the try block, so if setting Running fails, the finally block does not
        // run and the status is left unchanged.
        await runtime
            .SetProcessNewStatusAsync(
                processInstance,
                ProcessStatus.Running,
                suppressEvent: false)
            .ConfigureAwait(false);

        try
        {
            var provider = runtime.PersistenceProvider;
            // The persisted value of this parameter and the system parameters are loaded before
            // the new value is set, so the instance holds current data when it is saved.
            await provider
                .FillPersistedProcessParameterAsync(
                    processInstance,
                    parameterName)
                .ConfigureAwait(false);

            await provider
                .FillSystemProcessParametersAsync(processInstance)
                .ConfigureAwait(false);

            await processInstance
                .SetParameterAsync(
                    parameterName,
                    parameterValue,
                    ParameterPurpose.Persistence)
                .ConfigureAwait(false);

            // Saves only the named parameter, not the instance's other parameters.
            await provider.SavePersistenceParameterAsync(
                    processInstance,
                    parameterName)
                .ConfigureAwait(false);
        }
        finally
        {
            // The status to restore is derived from the activity the instance is on, so a process
            // at a final activity is finalized rather than idled.
            await runtime
                .SetIdledOrFinalizedStatusAsync(
                    processInstance,
                    processInstance.CurrentActivity)
                .ConfigureAwait(false);
        }
    }
}
