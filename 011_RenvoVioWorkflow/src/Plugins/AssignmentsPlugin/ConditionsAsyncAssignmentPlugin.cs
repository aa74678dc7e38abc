namespace RenvoVio.Workflow.Plugins.AssignmentsPlugin
{
    /// <summary>
    /// Asynchronous conditions of the AssignmentPlugin. Member names are the condition names shown
    /// in the designer.
    /// </summary>
    public enum ConditionsAsyncAssignmentPlugin
    {
        NotCorrect = 0, AssignmentsAny, AssignmentsAnyHaveCertainStatus, AssignmentsAllHaveCertainStatus
    }
}
