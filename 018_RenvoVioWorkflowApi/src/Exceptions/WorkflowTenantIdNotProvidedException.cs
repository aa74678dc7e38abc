/*
 * Raised when no workflow tenant ID is available; the message points to the tenant header and to
 * the DefaultTenant option.
 */
namespace RenvoVio.Workflow.Api.Exceptions;

public class WorkflowTenantIdNotProvidedException : InvalidOperationException
{
    public WorkflowTenantIdNotProvidedException()
        : base("Workflow tenant ID is required. Ensure the header 'Workflow-Api-Tenant-ID' is provided or configure a DefaultTenant in 'WorkflowApiCoreOptions' options.")
    {
    }
}
