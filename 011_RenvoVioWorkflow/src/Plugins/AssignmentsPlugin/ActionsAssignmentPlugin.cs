/*
 * Only NotCorrect, the zero value, so the AssignmentPlugin has no synchronous actions.
 */
namespace RenvoVio.Workflow.Plugins.AssignmentsPlugin
{
    public enum ActionsAssignmentPlugin
    {
        NotCorrect = 0
    }
}
