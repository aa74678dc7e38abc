namespace RenvoVio.Workflow.Core
{
    /// <summary>
    /// Activity is 0, so an unassigned field reads as Activity.
    /// </summary>
    public enum BaseTemplate
    {
        Activity,
        JsonForm,

        /// <summary>
        /// Notification template, so the element is not rendered as a state-bearing activity.
        /// </summary>
        Notification
    }
}
