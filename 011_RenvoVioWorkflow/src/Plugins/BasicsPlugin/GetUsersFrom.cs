namespace RenvoVio.Workflow.Plugins.BasicsPlugin
{
    /// <summary>
    /// Where FillApproversUsers takes the approvers from: the Users parameter, or the
    /// ApproversInStageAsync delegate given the stage name.
    /// </summary>
    public enum GetUsersFrom
    {
        NotCorrect = 0, FromParameters, FromDelegate
    }
}
