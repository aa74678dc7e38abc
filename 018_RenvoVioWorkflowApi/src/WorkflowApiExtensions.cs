using Microsoft.Extensions.DependencyInjection.Extensions;
using RenvoVio.Workflow.Api.Options;
using RenvoVio.Workflow.Api.Services;

namespace RenvoVio.Workflow.Api;

/// <summary>
/// Registers the Workflow API services and maps its endpoints. A data back end is added with one
/// of the AddWorkflowApi{Postgres,Mysql,Mssql,Oracle,Mongo} calls, tenants with
/// AddWorkflowApiTenants or at run time through IWorkflowTenantRegistry.
/// </summary>
public static class WorkflowApiExtensions
{
    public static IServiceCollection AddWorkflowApi(
        this IServiceCollection services,
        Action<WorkflowApiCoreOptions>? configureOptions = null)
    {
        services.AddHttpContextAccessor();
        services.AddOptions<WorkflowApiCoreOptions>();
        services.AddOptions<WorkflowApiSecurityOptions>();
        services.AddOptions<WorkflowTenantCreationOptions>();
        if (configureOptions != null)
        {
            services.Configure(configureOptions);
        }

        services.TryAddSingleton<WorkflowApiOptions>();
        services.TryAddSingleton<LicenseProvider>();
        services.TryAddSingleton<IProviderFactoryRegistry, ProviderFactoryRegistry>();
        services.TryAddSingleton<IWorkflowTenantFactory, TenantFactory>();

        // One registry object serves both the tenant API and the host lifecycle.
        services.TryAddSingleton<TenantRegistry>();
        services.TryAddSingleton<IWorkflowTenantRegistry>(provider => provider.GetRequiredService<TenantRegistry>());
        services.TryAddSingleton<IWorkflowTenantRegistryLifecycle>(provider => provider.GetRequiredService<TenantRegistry>());
        // A request keeps the tenant set it started with; the scope's disposal releases the
        // snapshot, so replaced tenants are shut down only after their last request.
        services.TryAddScoped<IWorkflowTenantSnapshot>(provider => provider.GetRequiredService<IWorkflowTenantRegistry>().GetSnapshot());
        services.TryAddSingleton<IWorkflowTenantLocator, WorkflowTenantLocator>();
        services.AddHostedService<WorkflowTenantRegistryHostedService>();

        services.TryAddSingleton<OperationProvider>();
        services.TryAddSingleton<WorkflowApiPermissionsParser>();
        services.TryAddSingleton<IWorkflowApiPermissions, WorkflowApiPermissions>();
        services.TryAddSingleton<WorkflowApiAuthorization>();

        return services;
    }

    /// <summary>
    /// Tenants built from these options when the host starts.
    /// </summary>
    public static IServiceCollection AddWorkflowApiTenants(
        this IServiceCollection services,
        params WorkflowTenantCreationOptions[] options)
    {
        services.AddSingleton(new WorkflowTenantCreationOptionsProvider(options));
        return services;
    }

    /// <summary>
    /// Turns endpoint security on: each operation then needs a user of the configured
    /// authentication scheme whose WorkflowApiPermissions claim allows the operation and tenant.
    /// </summary>
    public static IServiceCollection AddWorkflowApiSecurity(
        this IServiceCollection services,
        Action<WorkflowApiSecurityOptions>? configureOptions = null)
    {
        services.AddAuthorization();
        services.TryAddSingleton<SecurityMarker>();
        if (configureOptions != null)
        {
            services.Configure(configureOptions);
        }

        return services;
    }

    /// <summary>
    /// Maps every operation under the configured base path ("workflow-api" by default).
    /// </summary>
    public static IEndpointRouteBuilder MapWorkflowApi(this IEndpointRouteBuilder endpoints)
    {
        var services = endpoints.ServiceProvider;
        var group = endpoints.MapGroup(services.GetRequiredService<WorkflowApiOptions>().BasePath);
        foreach (var operation in services.GetRequiredService<OperationProvider>().CreateOperations())
        {
            operation.Map(group);
        }

        return endpoints;
    }
}
