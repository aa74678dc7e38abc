/*
 * Marks whether a tenant's lifecycle belongs to the registry or to external code; the factory's
 * second Create form defaults to Registry.
 */
namespace RenvoVio.Workflow.Api;

public enum WorkflowTenantLifecycleOwnership
{
    Registry,
    
    External
}
