/*
 * Abstract base for the plugin's activities. It tags every subclass with the plugin name and gives
 * both execution hooks an empty body, so a subclass only supplies its type, templates and
 * defaults.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.BpmnPlugin.Elements
{
    public abstract class BpmnActivityBase : ActivityBase
    {
        public BpmnActivityBase(System.Func<bool> getDisabled = default) : base(getDisabled)
        {
        }

        public override string PluginName => "BpmnPlugin";

        /// <summary>
        /// Returns a task that has already completed, so running such an activity does no work on
        /// the process instance.
        /// </summary>
        public override Task ExecutionAsync(WorkflowRuntime runtime, ProcessInstance processInstance,
            Dictionary<string, string> parameters, CancellationToken token)
        {
            return Task.CompletedTask;
        }

        public override Task PreExecutionAsync(WorkflowRuntime runtime, ProcessInstance processInstance,
            Dictionary<string, string> parameters, CancellationToken token)
        {
            return Task.CompletedTask;
        }
    }
}
