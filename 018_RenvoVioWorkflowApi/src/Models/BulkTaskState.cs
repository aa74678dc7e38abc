/*
 * The four states of a bulk task: Created, Started, Completed or Failed.
 */
namespace RenvoVio.Workflow.Api.Models;

internal enum BulkTaskState
{
    Created,
    
    Started,
    
    Completed,
    
    Failed
}
