using System;
using System.Collections.Generic;
using System.Linq;
using RenvoVio.Workflow.Core.Designer;
using RenvoVio.Workflow.Plugins.CustomWorkflowProviders;

namespace RenvoVio.Workflow.Core.Runtime
{
    public sealed partial class WorkflowRuntime
    {
        private readonly object _pluginsLock = new object();
        private readonly List<IWorkflowPlugin> _plugins = new List<IWorkflowPlugin>();

        /// <summary>
        /// Designer operations added by plugins, looked up by name without regard to case.
        /// </summary>
        private readonly Dictionary<string, IDesignerAction> _designerActions =
            new Dictionary<string, IDesignerAction>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Plugins in the order they were added. The sequence is a snapshot, so adding a plugin
        /// while it is enumerated is safe.
        /// </summary>
        public IEnumerable<IWorkflowPlugin> Plugins
        {
            get
            {
                lock (_pluginsLock)
                {
                    return _plugins.ToArray();
                }
            }
        }

        /// <summary>
        /// Activities offered to the designer in addition to the built-in ones.
        /// </summary>
        public List<ActivityBase> CustomActivities { get; } = new List<ActivityBase>();

        /// <summary>
        /// Adds a plugin. OnPluginAdd runs first, so when a plugin refuses to be added (for
        /// example, for lack of a licence) neither the plugin nor its provider roles are
        /// registered. Then every provider role the plugin implements is registered for the given
        /// schemes (null or empty: all schemes), and the activities it offers are added.
        /// </summary>
        public WorkflowRuntime WithPlugin(IWorkflowPlugin plugin, List<string> schemes = null)
        {
            if (plugin == null)
                throw new ArgumentNullException(nameof(plugin));

            plugin.OnPluginAdd(this, schemes);

            if (plugin is IWorkflowActionProvider actionProvider)
                ActionProvider.RegisterProvider(actionProvider, schemes);

            if (plugin is IWorkflowRuleProvider ruleProvider)
                RuleProvider.RegisterProvider(ruleProvider, schemes);

            if (plugin is IWorkflowExternalParametersProvider externalParametersProvider)
                ExternalParametersProvider.RegisterProvider(externalParametersProvider, schemes);

            if (plugin is IDesignerParameterFormatProvider designerParameterFormatProvider)
                DesignerParameterFormatProvider.RegisterProvider(designerParameterFormatProvider, schemes);

            if (plugin is IDesignerAutocompleteProvider designerAutocompleteProvider)
                DesignerAutocompleteProvider.RegisterProvider(designerAutocompleteProvider, schemes);

            if (plugin is ICustomActivityProvider customActivityProvider)
                WithCustomActivities(customActivityProvider.GetCustomActivities());

            lock (_pluginsLock)
            {
                _plugins.Add(plugin);
            }

            return this;
        }

        /// <summary>
        /// The first added plugin of type T, or null when there is none.
        /// </summary>
        public T GetPlugin<T>() where T : class
        {
            return Plugins.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Appends the activities; a null list adds nothing.
        /// </summary>
        public WorkflowRuntime WithCustomActivities(List<ActivityBase> activities)
        {
            if (activities != null)
            {
                lock (_pluginsLock)
                {
                    CustomActivities.AddRange(activities);
                }
            }

            return this;
        }

        /// <summary>
        /// Makes a designer operation available under the name; registering a name again replaces
        /// the earlier action.
        /// </summary>
        public void RegisterDesignerAction(string name, IDesignerAction action)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            lock (_designerActions)
            {
                _designerActions[name] = action ?? throw new ArgumentNullException(nameof(action));
            }
        }
    }
}
