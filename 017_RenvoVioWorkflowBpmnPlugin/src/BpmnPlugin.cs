using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RenvoVio.Workflow.BpmnPlugin.BuildSteps;
using RenvoVio.Workflow.BpmnPlugin.DesignerActions;
using RenvoVio.Workflow.BpmnPlugin.Elements;
using RenvoVio.Workflow.BpmnPlugin.Import;
using RenvoVio.Workflow.BpmnPlugin.Providers;
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.BpmnPlugin
{
    /// <summary>
    /// Imports BPMN 2.0 documents as schemes (designer action bpmnplugin_uploadbpmn) and runs them:
    /// the BPMN designer elements, the build steps that turn gateways and events into engine
    /// constructs, and the BPMNTerminate action and BPMNMerge condition those steps refer to.
    /// </summary>
    public class BpmnPlugin : IWorkflowPlugin
    {
        public const string UploadBpmnActionName = "bpmnplugin_uploadbpmn";

        private readonly BpmnConverter _converter;
        private readonly IWorkflowActionProvider _actionProvider;
        private bool _isAdded = false;

        public string Name => "BpmnPlugin";

        public bool Disabled { get; set; } = false;

        public Dictionary<string, string> PluginSettings { get; } = new Dictionary<string, string>();

        /// <summary>
        /// A null converter is replaced with the default one.
        /// </summary>
        public BpmnPlugin(BpmnConverter converter)
        {
            _converter = converter ?? BpmnConverterBuilder.Create().Build();
            // Disabled is read on each call, so changing it after the plugin is added takes effect.
            _actionProvider = new DeactivatedWorkflowActionProvider(new BpmnActionProvider(), GetDisabled);
        }

        public void OnPluginAdd(WorkflowRuntime runtime, List<string> schemes = null)
        {
            // A second add would register the build steps twice.
            if (_isAdded)
                throw new Exception("Plugin already added");
            _isAdded = true;

            runtime.WithActionProvider(_actionProvider, schemes);

            runtime.WithCustomActivities(new List<ActivityBase>
            {
                new StartEvent(GetDisabled),
                new EndEvent(GetDisabled),
                new TerminateEvent(GetDisabled),
                new ExclusiveGateway(GetDisabled),
                new ParallelGateway(GetDisabled),
                new MessageCatchEvent(GetDisabled),
                new TimerCatchEvent(GetDisabled),
                new ServiceTaskActivity(GetDisabled),
            });

            runtime.RegisterDesignerAction(UploadBpmnActionName, new UploadBpmnAction(_converter) { WorkflowRuntime = runtime });

            // After the inlining step, so inlined BPMN activities are treated too. Message catch
            // events come first because they add the split gateways the parallel gateway step
            // classifies.
            runtime.Builder.AddSystemBuildStepAtTheEnd(new MessageCatchEventBuildStep());
            runtime.Builder.AddSystemBuildStepAtTheEnd(new ParallelGatewayBuildStep());
            runtime.Builder.AddSystemBuildStepAtTheEnd(new TerminateEventBuildStep());
        }

        public Task OnRuntimeStartAsync(WorkflowRuntime runtime)
        {
            return Task.CompletedTask;
        }

        private bool GetDisabled() => Disabled;
    }
}
