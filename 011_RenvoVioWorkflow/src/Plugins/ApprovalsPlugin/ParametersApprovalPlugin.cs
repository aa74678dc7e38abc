namespace RenvoVio.Workflow.Plugins.ApprovalsPlugin
{
    /// <summary>
    /// Keys of the action parameters and of the plugin settings of the ApprovalPlugin; Comment and
    /// WorkflowPluginApprovalHistoryOrder also name process parameters the plugin reads.
    /// </summary>
    public enum ParametersApprovalPlugin
    {
        /// <summary>
        /// Member names serve as parameter keys, so renaming one changes the key that steps read.
        /// </summary>
        NotCorrect = 0, ParameterName, ParameterPurpose, GetParameterType, GetParameterValue, PageIndex, PageSize, IdentityId,
                    Comment, WorkflowPluginApprovalHistoryOrder
    }
}
