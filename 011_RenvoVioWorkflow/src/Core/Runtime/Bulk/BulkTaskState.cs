namespace RenvoVio.Workflow.Core.Runtime.Bulk;

/// <summary>
/// Created is 0, a task that has not run yet. Completed and Failed are the finalized states.
/// </summary>
public enum BulkTaskState
{
    Created,
    Started,
    Completed,
    Failed
}
