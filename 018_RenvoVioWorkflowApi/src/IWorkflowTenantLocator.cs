/*
 * Resolves the current HTTP request's tenant snapshot, tenant ID, tenant or workflow runtime.
 */
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Api;

public interface IWorkflowTenantLocator
{
    IWorkflowTenantSnapshot GetHttpContextWorkflowTenantSnapshot();

    string GetHttpContextWorkflowTenantId();

    IWorkflowTenant GetHttpContextWorkflowTenant();
    
    WorkflowRuntime GetHttpContextWorkflowRuntime();
}
