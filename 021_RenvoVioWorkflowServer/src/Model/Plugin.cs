/*
 * Builds a serializable description of each plugin loaded into a workflow runtime: name, enabled
 * flag, settings and request headers. Plugin settings come from a set of known plugin types or,
 * failing that, through reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Plugins;
using RenvoVio.Workflow.Plugins.CustomWorkflowProviders;

namespace RenvoVio.WorkflowServer.Model
{
    public class Plugin
    {
        /// <summary>
        /// Shared by all callers; any plugin name added here is dropped from every later
        /// GetParameters result.
        /// </summary>
        public static readonly HashSet<string> ExcludedPlugins = new HashSet<string>();

        public string Name;
        public bool Enabled;
        public Dictionary<string, string> Parameters = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> RequestHeaders = new();

        public static List<Plugin> GetParameters(WorkflowRuntime runtime)
        {
            // Plugins without a name, without settings, or listed in ExcludedPlugins are skipped,
            // and a null plugin collection gives an empty list. Parameters and headers are new
            // dictionaries, and parameter keys match case-insensitively.
            return runtime.Plugins?
              .Select(p => new { Plugin = p, Settings = GetPluginSettings(p) })
              .Where(x => x.Plugin.Name != null && x.Settings != null)
              .Where(x => !ExcludedPlugins.Contains(x.Plugin.Name))
              .Select(x => new Plugin
              {
                  Name = x.Plugin.Name,
                  Enabled = !x.Plugin.Disabled,
                  Parameters = new Dictionary<string, string>(x.Settings, StringComparer.OrdinalIgnoreCase),
                  RequestHeaders = (x.Plugin as BasicPlugin) != null ? new Dictionary<string, string>((x.Plugin as BasicPlugin).RequestHeaders) : new Dictionary<string, string>()
              })
              .ToList() ?? new List<Plugin>();
        }

        /// <summary>
        /// For any other plugin type, it reads a public instance PluginSettings property. If that
        /// property is missing or is not a string dictionary, it returns an empty dictionary, so
        /// the plugin is not filtered out.
        /// </summary>
        private static Dictionary<string, string> GetPluginSettings(IWorkflowPlugin plugin) =>
            plugin switch
            {
                BasicPlugin p => p.PluginSettings,
                FilePlugin p => p.PluginSettings,
                LoopPlugin p => p.PluginSettings,
                RenvoVio.Workflow.BpmnPlugin.BpmnPlugin p => p.PluginSettings,
                RenvoVio.Workflow.RealTimeTrackingPlugin.RealTimeTrackingPlugin p => p.PluginSettings,
                _ => plugin.GetType().GetProperty("PluginSettings", BindingFlags.Instance | BindingFlags.Public)?.GetValue(plugin) as Dictionary<string, string> ?? new Dictionary<string, string>(),
            };
    }
}
