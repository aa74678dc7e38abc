namespace RenvoVio.Workflow.Plugins.AssignmentsPlugin
{
    /// <summary>
    /// How a deadline relates to the runtime clock, to the minute, for the deadline handlers to be
    /// called: reached now, already passed, or still ahead.
    /// </summary>
    public enum AssignmentCheckDeadlineCondition
    {
        NotCorrect = 0, Equal, Expired, NotExpired
    }
}
