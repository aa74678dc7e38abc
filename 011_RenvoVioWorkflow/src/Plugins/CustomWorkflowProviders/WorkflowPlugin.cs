using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Plugins.CustomWorkflowProviders
{
    /// <summary>
    /// The base class for custom WorkflowPlugin: a provider of actions, conditions, formats and
    /// designer activities that is added to WorkflowRuntime with WithPlugin, and keeps its
    /// settings as named strings.
    /// </summary>
    public abstract class WorkflowPlugin<EnumActions, EnumActionsAsync, EnumConditions, EnumConditionsAsync>
        : CustomMixProvider<EnumActions, EnumActionsAsync, EnumConditions, EnumConditionsAsync>, IWorkflowPlugin
        where EnumActions : struct
        where EnumActionsAsync : struct
        where EnumConditions : struct
        where EnumConditionsAsync : struct
    {
        /// <summary>
        /// Name the plugin is known by in the runtime; each plugin sets its own.
        /// </summary>
        public virtual string Name { get; protected set; }

        /// <summary>
        /// Settings keyed by the name of the parameter enum member; keys are looked up without
        /// regard to case.
        /// </summary>
        public Dictionary<string, string> PluginSettings { get; protected set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// When true, the designer formats show every setting field, prefilled with its current
        /// value; when false, a field is shown only while its setting is not set.
        /// </summary>
        public bool ShowSettingsParameters { get; set; }

        #region IWorkflowPlugin implementation

        /// <summary>
        /// Called once when the plugin is added; null schemes means every scheme. The runtime
        /// registers the plugin's provider roles and activities itself.
        /// </summary>
        public virtual void OnPluginAdd(WorkflowRuntime runtime, List<string> schemes = null)
        {
        }

        /// <summary>
        /// Called when the runtime starts. Nothing to do by default.
        /// </summary>
        public virtual Task OnRuntimeStartAsync(WorkflowRuntime runtime)
        {
            return Task.CompletedTask;
        }

        #endregion

        #region Settings

        /// <summary>
        /// Sets the value only when the setting has none yet, so a value given earlier (for
        /// example from the settings passed to the plugin) is kept.
        /// </summary>
        protected void SetSettingDefaultValue<TEnum>(TEnum key, string value) where TEnum : struct
        {
            var name = HelperEnum.GetName(key);
            if (!PluginSettings.TryGetValue(name, out var current) || string.IsNullOrEmpty(current))
                PluginSettings[name] = value;
        }

        /// <summary>
        /// Sets the value, replacing any earlier one.
        /// </summary>
        protected void SetSettingNewValue<TEnum>(TEnum key, string value) where TEnum : struct
        {
            PluginSettings[HelperEnum.GetName(key)] = value;
        }

        /// <summary>
        /// The value of the setting, or defaultValue while it is not set (absent or empty).
        /// </summary>
        public string SettingValue<TEnum>(TEnum key, string defaultValue = null) where TEnum : struct
        {
            return IsSettingSet(key, out var value) ? value : defaultValue;
        }

        /// <summary>
        /// Whether the setting holds a non-empty value.
        /// </summary>
        protected bool IsSettingSet<TEnum>(TEnum key, out string value) where TEnum : struct
        {
            return PluginSettings.TryGetValue(HelperEnum.GetName(key), out value) && !string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Runs addParameter (which adds the designer field for the setting) only when the setting
        /// is not set, or when ShowSettingsParameters asks for every setting field.
        /// </summary>
        protected void IfSettingNotSetOrShowSettingsParameters<TEnum>(Action addParameter, TEnum key) where TEnum : struct
        {
            if (ShowSettingsParameters || !IsSettingSet(key, out _))
                addParameter();
        }

        /// <summary>
        /// The action parameter when given; otherwise the setting of the same name; otherwise
        /// defaultValue. emptyAsDefault works as in GetParameterOrDefault.
        /// </summary>
        protected string GetParameterOrFromSettingsOrDefault<TEnum>(Dictionary<string, string> parameters, TEnum key, string defaultValue = null, bool emptyAsDefault = true) where TEnum : struct
        {
            var value = GetParameterOrDefault(parameters, key, null, emptyAsDefault);
            return value ?? SettingValue(key, defaultValue);
        }

        #endregion
    }
}
