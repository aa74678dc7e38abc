/*
 * Registers and unregisters tenants, either built from creation options, in which case the created
 * tenants are returned, or passed in ready-made. It also hands out snapshots of the current set.
 * Each operation has a params overload and an IEnumerable overload. A separate lifecycle interface
 * starts the registry from creation options and stops it, both with a cancellation token.
 */
using RenvoVio.Workflow.Api.Options;

namespace RenvoVio.Workflow.Api;

public interface IWorkflowTenantRegistry
{
    Task<IReadOnlyCollection<IWorkflowTenant>> RegisterTenantsAsync(IEnumerable<WorkflowTenantCreationOptions> options);
    
    Task<IReadOnlyCollection<IWorkflowTenant>> RegisterTenantsAsync(params WorkflowTenantCreationOptions[] options);

    Task RegisterTenantsAsync(IEnumerable<IWorkflowTenant> tenants);
    
    Task RegisterTenantsAsync(params IWorkflowTenant[] tenants);

    Task UnregisterTenantsAsync(IEnumerable<IWorkflowTenant> tenants);
    
    Task UnregisterTenantsAsync(params IWorkflowTenant[] tenants);

    IWorkflowTenantSnapshot GetSnapshot();
}

public interface IWorkflowTenantRegistryLifecycle
{
    Task StartAsync(IEnumerable<WorkflowTenantCreationOptions> options, CancellationToken cancellationToken = default);
    
    Task StopAsync(CancellationToken cancellationToken);
}
