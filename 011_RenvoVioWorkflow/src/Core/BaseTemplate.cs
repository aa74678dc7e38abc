namespace RenvoVio.Workflow.Core
{
    /// <summary>
    /// Activity is 0, so an unassigned field reads as Activity.
    /// </summary>
    public enum BaseTemplate
    {
        Activity,
        JsonForm
    }
}
