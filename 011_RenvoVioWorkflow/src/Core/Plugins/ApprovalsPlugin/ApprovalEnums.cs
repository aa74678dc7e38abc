/*
 * Declares the approval plugin's enums for sync and async actions and conditions; only the async
 * actions have members besides the NotCorrect placeholder.
 */
namespace RenvoVio.Workflow.Core.Plugins.ApprovalsPlugin
{
    public enum ActionsAsyncForApprovalPlugin
    {
        NotCorrect = 0,

        #region Working with approvers

        /// <summary>
        /// The regions only group members for reading and do not change their numbering.
        /// </summary>
        WriteApprovalHistory,

        #endregion

        #region Working with statistics

        UpdateApprovalHistory,

        #endregion
    }

    public enum ConditionsForApprovalPlugin
    {
        NotCorrect = 0
    }

    public enum ConditionsAsyncForApprovalPlugin
    {
        NotCorrect = 0
    }

    public enum ActionsForApprovalPlugin
    {
        NotCorrect = 0
    }
}
