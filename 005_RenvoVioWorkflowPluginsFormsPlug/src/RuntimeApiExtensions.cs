/*
 * Gives each workflow runtime one forms API instance, held in a weak table keyed by runtime. Every
 * call reinitializes that instance with the runtime and the settings of the registered forms
 * plugin.
 */
using System.Runtime.CompilerServices;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Plugins.FormsPlugin;

public static class RuntimeApiExtensions
{
    public static FormsRuntimeApi GetFormsRuntimeApi(
        this WorkflowRuntime runtime
    )
    {
        // Creates the instance on first use; the table drops it once the runtime is collected.
        var schemesRuntimeApi = _apiExtension.GetOrCreateValue(runtime);
        var plugin =
            runtime.GetPlugin<FormsPlugin>()
            ?? throw new InvalidOperationException(
                "FormsPlugin is not registered in WorkflowRuntime"
            );
        schemesRuntimeApi.Init(runtime, plugin.Settings);
        return schemesRuntimeApi;
    }

    private static readonly ConditionalWeakTable<
        WorkflowRuntime,
        FormsRuntimeApi
    > _apiExtension = new();
}
