using System.Collections.Generic;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// A plugin added to the runtime with WorkflowRuntime.WithPlugin. The runtime calls OnPluginAdd
    /// when it is added and OnRuntimeStartAsync when the runtime starts.
    /// </summary>
    public interface IWorkflowPlugin
    {
        /// <summary>
        /// Name the plugin is known by; unique among the plugins of a runtime.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// A disabled plugin stays registered, but its providers answer as if empty.
        /// </summary>
        bool Disabled { get; set; }

        /// <summary>
        /// Called once when the plugin is added; null schemes means every scheme.
        /// </summary>
        void OnPluginAdd(WorkflowRuntime runtime, List<string> schemes = null);

        /// <summary>
        /// Called when the runtime starts.
        /// </summary>
        Task OnRuntimeStartAsync(WorkflowRuntime runtime);

        /// <summary>
        /// Called when the plugin is removed. Plugins with nothing to undo keep this default.
        /// </summary>
        Task OnPluginRemoveAsync(WorkflowRuntime runtime)
        {
            return Task.CompletedTask;
        }
    }
}
