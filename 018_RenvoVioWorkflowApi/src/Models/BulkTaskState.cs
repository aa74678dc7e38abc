namespace RenvoVio.Workflow.Api.Models;

internal enum BulkTaskState
{
    Created,
    
    Running,
    
    Completed,
    
    Failed
}
