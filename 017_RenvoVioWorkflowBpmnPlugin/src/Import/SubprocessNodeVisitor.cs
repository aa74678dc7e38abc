/*
 * Adds a subprocess as an inline activity. If it has no flow elements, it adds an ordinary
 * activity instead, logs an issue and puts the same message in the activity's commentary.
 */
using RenvoVio.Workflow.BpmnPlugin.Model;

namespace RenvoVio.Workflow.BpmnPlugin.Import
{
    public class SubprocessNodeVisitor : BaseNodeVisitor
    {
        public virtual void AddSubprocessActivity(TSubProcess subProcess, BpmnConverterContext context)
        {
            if (subProcess.FlowElement == null || subProcess.FlowElement.Count == 0)
            {
                var message = $"Subprocess '{subProcess.Id}' has no flow elements. Ordinary activity will be created.";
                context.LogIssue(message);
                var activity = CreateActivity(subProcess, context);
                activity.AppendCommentary(message);
                return;
            }

            // The activity name falls back to the id when the subprocess has no name.
            context.Builder.CreateInlineActivity(subProcess.Id, subProcess.Name ?? subProcess.Id);
        }
    }
}
