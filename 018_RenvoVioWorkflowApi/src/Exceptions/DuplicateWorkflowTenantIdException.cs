/*
 * Reports the duplicated workflow tenant IDs in one message, joined with commas, for example "a,
 * b".
 */
namespace RenvoVio.Workflow.Api.Exceptions;

public class DuplicateWorkflowTenantIdException : InvalidOperationException
{
    public DuplicateWorkflowTenantIdException(params string[] ids)
        : base("Found duplicate workflow tenant IDs: " + string.Join(", ", ids))
    {
        
    }
}
