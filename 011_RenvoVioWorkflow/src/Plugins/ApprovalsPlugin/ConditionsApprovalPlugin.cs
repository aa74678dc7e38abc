namespace RenvoVio.Workflow.Plugins.ApprovalsPlugin
{
    /// <summary>
    /// Only NotCorrect, so this plugin has no synchronous conditions.
    /// </summary>
    public enum ConditionsApprovalPlugin
    {
        NotCorrect = 0
    }
}
