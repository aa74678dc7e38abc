/*
 * Walks every activity of a process definition and appends a "BPMNTerminate" implementation to
 * each terminate event. It then returns the updated definition as an always successful result.
 */
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Model.Builder;

namespace RenvoVio.Workflow.BpmnPlugin.BuildSteps
{
    public class TerminateEventBuildStep : BuildStep
    {
        public override string Name
        {
            get { return "TerminateEventBuildStep"; }
        }

        public override Task<BuildStepResult> ExecuteAsync(Core.Model.ProcessDefinition processDefinition)
        {
            // The work runs synchronously; Task.FromResult only wraps the finished result.
            return Task.FromResult(BuildStepResult.Success(
                ProcessDefinitionBuilder
                    .WithProcessDefinition(processDefinition)
                    .ForEachActivity(activityBuilder =>
                    {
                        if (activityBuilder.Activity.IsTerminateEvent())
                        {
                            activityBuilder.CreateImplementationAtEnd("BPMNTerminate");
                        }
                    })
                    .ProcessDefinition));
        }
    }
}
