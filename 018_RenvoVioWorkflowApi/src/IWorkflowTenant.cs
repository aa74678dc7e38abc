/*
 * Groups a workflow runtime and a data provider under one or more IDs, with start, shutdown and a
 * lifecycle-ownership marker.
 */
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Api;

public interface IWorkflowTenant
{
    IReadOnlyCollection<string> Ids { get; }
    
    WorkflowRuntime WorkflowRuntime { get; }
    
    IDataProvider DataProvider { get; }

    WorkflowTenantLifecycleOwnership LifecycleOwnership { get; }
    
    Task StartAsync();

    Task ShutdownAsync();
}
