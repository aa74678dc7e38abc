/*
 * Each method resolves the registered IWorkflowTenantLocator from the given provider and forwards
 * to it. This lets operation groups that hold only the root provider reach the current request's
 * tenant snapshot, id, tenant, runtime and internal data provider.
 */
using RenvoVio.Workflow.Api.Services;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Api;

/// <summary>
/// Shortcuts from the root service provider of an operation group to the tenant of the current
/// request, through the registered IWorkflowTenantLocator.
/// </summary>
internal static class ServiceProviderExtensions
{
    public static IWorkflowTenantSnapshot GetHttpContextWorkflowTenantSnapshot(this IServiceProvider services)
    {
        // GetRequiredService throws InvalidOperationException when no IWorkflowTenantLocator is
        // registered.
        return services.GetRequiredService<IWorkflowTenantLocator>().GetHttpContextWorkflowTenantSnapshot();
    }

    public static string GetHttpContextWorkflowTenantId(this IServiceProvider services)
    {
        return services.GetRequiredService<IWorkflowTenantLocator>().GetHttpContextWorkflowTenantId();
    }

    public static IWorkflowTenant GetHttpContextWorkflowTenant(this IServiceProvider services)
    {
        return services.GetRequiredService<IWorkflowTenantLocator>().GetHttpContextWorkflowTenant();
    }

    public static WorkflowRuntime GetHttpContextWorkflowRuntime(this IServiceProvider services)
    {
        return services.GetRequiredService<IWorkflowTenantLocator>().GetHttpContextWorkflowRuntime();
    }

    public static IDataProviderInternal GetHttpContextDataProviderInternal(this IServiceProvider services)
    {
        // The tenant's data provider must implement IDataProviderInternal; otherwise the 'as' cast
        // yields null and an InvalidOperationException is thrown, so callers never receive null.
        return services.GetHttpContextWorkflowTenant().DataProvider as IDataProviderInternal
               ?? throw new InvalidOperationException("DataProvider is not IDataProviderInternal");
    }
}
