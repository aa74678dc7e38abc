namespace RenvoVio.Workflow.Plugins.BasicsPlugin
{
    /// <summary>
    /// Asynchronous conditions of the BasicPlugin. Member names are the condition names shown in
    /// the designer.
    /// </summary>
    public enum ConditionsAsyncBasicPlugin
    {
        NotCorrect = 0,
        CheckAllSubprocessesCompleted, IsProcessFinish,

        #region Working with approvers

        IsApprovedByUsers, IsApprovedByRoles,

        #endregion

        #region HTTP

        CheckHTTPRequest,

        #endregion

        #region RenvoVio Plugins

        IsApproveComplete,

        #endregion

        CheckParameter, CheckApproversExist
    }
}
