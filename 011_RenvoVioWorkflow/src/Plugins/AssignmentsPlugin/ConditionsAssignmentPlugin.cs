namespace RenvoVio.Workflow.Plugins.AssignmentsPlugin
{
    /// <summary>
    /// Only NotCorrect, so this plugin has no synchronous conditions.
    /// </summary>
    public enum ConditionsAssignmentPlugin
    {
        NotCorrect = 0
    }
}
