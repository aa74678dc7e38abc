/*
 * Thrown when an ID matches no workflow tenant; the message quotes the ID.
 */
namespace RenvoVio.Workflow.Api.Exceptions;

public class WorkflowTenantNotFoundException : InvalidOperationException
{
    public WorkflowTenantNotFoundException(string id)
        : base($"Unable to find workflow tenant with id '{id}'")
    {
    }
}
