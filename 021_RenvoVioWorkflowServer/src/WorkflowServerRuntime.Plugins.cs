/*
 * Carries settings saved in the admin panel over to the live plugin objects of the workflow
 * runtime. It sets the enabled flag, the parameters (through a PluginSettings property found by
 * reflection) and, for a BasicPlugin, the request headers.
 */
using System.Collections.Generic;
using System.Linq;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Plugins;

namespace RenvoVio.WorkflowServer
{
    public partial class WorkflowServerRuntime
    {
        /// <summary>
        /// Applies saved plugin settings to the running plugin of the same name; unknown names are
        /// ignored.
        /// </summary>
        public void UpdatePluginSettings(Model.Plugin settings)
        {
            // Plugins may be null. The name must match exactly.
            var plugin = WorkflowRuntime.Plugins?.FirstOrDefault(p => p.Name == settings.Name);
            if (plugin == null)
            {
                return;
            }

            plugin.Disabled = !settings.Enabled;

            var pluginSettings = GetPluginSettings(plugin);
            if (pluginSettings != null && settings.Parameters != null)
            {
                foreach (var parameter in settings.Parameters)
                {
                    // Parameters are merged: keys not in the saved settings keep their current
                    // values. A plugin without a PluginSettings dictionary gets no parameters.
                    pluginSettings[parameter.Key] = parameter.Value;
                }
            }

            if (plugin is BasicPlugin basicPlugin && settings.RequestHeaders != null)
            {
                // Headers are replaced as a whole, unlike parameters. A null header list leaves
                // the current ones, while an empty list clears them all.
                basicPlugin.RequestHeaders.Clear();
                foreach (var header in settings.RequestHeaders)
                {
                    basicPlugin.RequestHeaders[header.Key] = header.Value;
                }
            }
        }

        private static Dictionary<string, string> GetPluginSettings(IWorkflowPlugin plugin)
        {
            // Null when the plugin type has no such property or it is not a Dictionary<string,
            // string>.
            return plugin.GetType().GetProperty("PluginSettings")?.GetValue(plugin) as Dictionary<string, string>;
        }
    }
}
