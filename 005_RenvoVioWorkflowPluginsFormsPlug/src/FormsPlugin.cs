/*
 * Registers the forms plugin with a workflow runtime. The constructor wraps a FormsActionProvider
 * with a delegate that reads Disabled. OnPluginAdd may run only once and only when the license
 * enables Forms. It then adds the action provider, the ShowForm activity, nine designer actions
 * and a schema-change handler that updates forms through SchemeUpdater. The activity and the
 * handler receive the same delegate, so they all see the current Disabled value.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Plugins.FormsPlugin.DesignerActions;
using RenvoVio.Workflow.Plugins.FormsPlugin.Elements;

using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Plugins.FormsPlugin.Providers;

namespace RenvoVio.Workflow.Plugins.FormsPlugin
{
    public class FormsPlugin : IWorkflowPlugin
    {
        private readonly IWorkflowActionProvider _actionProvider;
        /// <summary>
        /// Set by OnPluginAdd to block a second registration on this instance.
        /// </summary>
        private bool _isAdded = false;

        public string Name => "FormsPlugin";

        public bool Disabled { get; set; } = false;

        public FormsPluginSettings Settings { get; private set; }

        [Obsolete("Use the Settings property instead.")]
        public Dictionary<string, string> PluginSettings { get; } = new Dictionary<string, string>();

        public FormsPlugin(FormsPluginSettings settings)
        {
            var formsActionProvider = new FormsActionProvider();

            Settings = settings;
            // Passes GetDisabled as a delegate rather than the current value, so each call reads
            // Disabled as it stands at that moment.
            _actionProvider = new DeactivatedWorkflowActionProvider(formsActionProvider, GetDisabled);
        }

        public void OnPluginAdd(WorkflowRuntime runtime, List<string> schemes = null)
        {
            EnsureIsNotAdded();
            EnsureLicenseSupported();
            // Set before any registration; if a later step throws, the instance still counts as
            // added and a retry fails in EnsureIsNotAdded.
            _isAdded = true;
            
            runtime.WithActionProvider(_actionProvider);
            
            var activities = new List<ActivityBase>
            {
                new ShowForm(GetDisabled)
            };

            runtime.WithCustomActivities(activities);
            
            runtime.RegisterDesignerAction("formsplugin_getformnames", new GetFormNamesDesignerAction(runtime));
            runtime.RegisterDesignerAction("formsplugin_getformversions", new GetFormVersionsDesignerAction(runtime));
            runtime.RegisterDesignerAction("formsplugin_createnewformversion", new CreateNewFormVersionDesignerAction(runtime, this));
            runtime.RegisterDesignerAction("formsplugin_createnewformifnotexists", new CreateNewFormIfNotExistsDesignerAction(runtime, this));
            runtime.RegisterDesignerAction("formsplugin_getform", new GetFormDesignerAction(runtime));
            runtime.RegisterDesignerAction("formsplugin_updateform", new UpdateFormDesignerAction(runtime));
            runtime.RegisterDesignerAction("formsplugin_deleteformversion", new DeleteFormVersionDesignerAction(runtime));
            runtime.RegisterDesignerAction("formsplugin_deleteform", new DeleteFormDesignerAction(runtime));
            runtime.RegisterDesignerAction("formsplugin_getsettings", new GetSettingsDesignerAction(this));
            
            // The handler captures this runtime and the GetDisabled delegate; because of the add
            // guard, one instance subscribes only once.
            runtime.OnSchemaWasChangedAsync += async (sender, args, token) =>
            {
                await SchemeUpdater.UpdateFormsAsync(runtime, args, GetDisabled, token);
            };
        }

        public Task OnRuntimeStartAsync(WorkflowRuntime runtime)
        {
            return Task.CompletedTask;
        }

        private bool GetDisabled() => Disabled;

        private void EnsureIsNotAdded()
        {
            if (_isAdded)
                throw new Exception("Plugin already added");
        }
        
        private void EnsureLicenseSupported()
        {
            var license = WorkflowRuntime.GetLicenseRestrictions();
            // A null license or a missing or false "Forms" restriction both give a result other
            // than true, so either case throws.
            if (license?.GetRestriction<bool>("Forms") != true)
                throw new Exception("Your license doesn't include the Forms plugin");
        }
    }
}
