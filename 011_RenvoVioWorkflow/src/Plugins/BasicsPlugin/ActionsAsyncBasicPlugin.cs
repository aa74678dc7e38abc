namespace RenvoVio.Workflow.Plugins.BasicsPlugin
{
    /// <summary>
    /// Asynchronous actions of the BasicPlugin. Member names are the action names shown in the
    /// designer, so renaming a member renames the action in every scheme.
    /// </summary>
    public enum ActionsAsyncBasicPlugin
    {
        /// <summary>
        /// New members go at the end so existing numeric values keep their meaning.
        /// </summary>
        NotCorrect = 0, HTTPRequest, CreateProcess, SendEmail,

        #region Working with approvers

        FillApproversUsers, FillApproversRoles,

        #endregion

        #region Working with parameters and processes

        SetParameter, SetState, RemoveParameter, ExecuteCommand, DeleteSubprocesses,

        #endregion

        #region Working with approvers

        ClearApprovers

        #endregion
    }
}
