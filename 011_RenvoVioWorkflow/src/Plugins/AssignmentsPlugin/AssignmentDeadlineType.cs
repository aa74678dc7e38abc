namespace RenvoVio.Workflow.Plugins.AssignmentsPlugin
{
    /// <summary>
    /// Which deadline of an assignment AssignmentCheckDeadline checks; All checks both.
    /// </summary>
    public enum AssignmentDeadlineType
    {
        NotCorrect = 0, All, ToStart, ToComplete
    }
}
