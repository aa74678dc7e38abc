/*
 * Builds tenants either from creation options or from IDs, an existing runtime and data provider
 * options; the second form defaults lifecycle ownership to Registry.
 */
using RenvoVio.Workflow.Api.Options;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Api;

public interface IWorkflowTenantFactory
{
    IWorkflowTenant Create(WorkflowTenantCreationOptions options);
    
    IWorkflowTenant Create(IEnumerable<string> ids, WorkflowRuntime runtime, 
        DataProviderCreationOptions dataProviderOptions,
        WorkflowTenantLifecycleOwnership lifecycleOwnership = WorkflowTenantLifecycleOwnership.Registry);
}
