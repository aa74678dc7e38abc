namespace RenvoVio.Workflow.Plugins.ApprovalsPlugin
{
    /// <summary>
    /// Only NotCorrect, so this plugin has no asynchronous conditions.
    /// </summary>
    public enum ConditionsAsyncApprovalPlugin
    {
        NotCorrect = 0
    }
}
