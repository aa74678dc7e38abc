/*
 * Imports a call activity as an ordinary activity, records the partial support as a context issue
 * and attaches the same text to the activity as a commentary.
 */
using RenvoVio.Workflow.BpmnPlugin.Model;

namespace RenvoVio.Workflow.BpmnPlugin.Import;

public class CallActivityNodeVisitor : BaseNodeVisitor
{
    public virtual void AddCallActivity(TCallActivity callActivity, BpmnConverterContext context)
    {
        var issue = "Call activities is not fully supported. Ordinary activity will be added for call activity " +
                    $" '{callActivity.Id}'.";
        context.LogIssue(issue);
        CreateActivity(callActivity, context).CreateCommentary(issue);
    }
}
