namespace RenvoVio.Workflow.Plugins.AssignmentsPlugin
{
    /// <summary>
    /// Whether all assignments of a code, or any of them, must have the status; written in the
    /// Assignments JSON of the status conditions, e.g. 'condition':'all'.
    /// </summary>
    public enum AssignmentCodeCondition
    {
        NotCorrect = 0, All, Any
    }
}
