namespace RenvoVio.Workflow.Plugins.AssignmentsPlugin
{
    /// <summary>
    /// Asynchronous actions of the AssignmentPlugin. Member names are the action names shown in
    /// the designer.
    /// </summary>
    public enum ActionsAsyncAssignmentPlugin
    {
        NotCorrect = 0, AssignmentCreate, AssignmentChange, AssignmentDelete, AssignmentCheckDeadline
    }
}
