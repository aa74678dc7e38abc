/*
 * Only NotCorrect, the zero value, so the ApprovalPlugin has no synchronous actions.
 */
namespace RenvoVio.Workflow.Plugins.ApprovalsPlugin
{
    public enum ActionsApprovalPlugin
    {
        NotCorrect = 0
    }
}
