/*
 * Disposable read-only view of tenants and their IDs, with lookup of a tenant by ID.
 */
namespace RenvoVio.Workflow.Api;

public interface IWorkflowTenantSnapshot : IDisposable, IAsyncDisposable
{
    IReadOnlyCollection<IWorkflowTenant> Tenants { get; }
    
    IReadOnlyCollection<string> TenantIds { get; }
    
    bool IsSingleTenant { get; }

    IWorkflowTenant GetTenant(string id);
}
