namespace RenvoVio.Workflow.Plugins.ApprovalsPlugin
{
    /// <summary>
    /// Asynchronous actions of the ApprovalPlugin. Member names are the action names shown in the
    /// designer and looked up by the automatic approval history build step.
    /// </summary>
    public enum ActionsAsyncApprovalPlugin
    {
        /// <summary>
        /// Zero is reserved for an unset or unrecognised value in every plugin enum.
        /// </summary>
        NotCorrect = 0,

        #region Working with approvers

        FillApprovalHistory,

        #endregion

        #region Working with statistics

        GetApprovalHistory, GetInbox, GetOutbox

        #endregion
    }
}
