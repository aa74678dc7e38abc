namespace RenvoVio.Workflow.Plugins.ApprovalsPlugin
{
    /// <summary>
    /// What the GetParameterValue of GetApprovalHistory and GetInbox holds: a process id or an
    /// identity id.
    /// </summary>
    public enum GetParameterType
    {
        NotCorrect = 0, ProcessId, IdentityId
    }
}
