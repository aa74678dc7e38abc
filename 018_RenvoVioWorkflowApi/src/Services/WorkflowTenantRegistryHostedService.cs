/*
 * Ties the tenant registry lifecycle to host startup and shutdown. On start it flattens the
 * options from every registered creation-options provider into one sequence and passes it, with
 * the token, to the lifecycle. On stop it forwards directly.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace RenvoVio.Workflow.Api.Services;

internal sealed class WorkflowTenantRegistryHostedService : IHostedService
{
    private readonly IEnumerable<WorkflowTenantCreationOptionsProvider> _tenantCreationOptionsProviders;
    private readonly IWorkflowTenantRegistryLifecycle _tenantRegistryLifecycle;

    public WorkflowTenantRegistryHostedService(
        IEnumerable<WorkflowTenantCreationOptionsProvider> tenantCreationOptionsProviders,
        IWorkflowTenantRegistryLifecycle tenantRegistryLifecycle
    )
    {
        _tenantCreationOptionsProviders = tenantCreationOptionsProviders;
        _tenantRegistryLifecycle = tenantRegistryLifecycle;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The sequence is lazy, so providers' Options are read only when the lifecycle enumerates
        // it.
        var tenantCreationOptions = _tenantCreationOptionsProviders
            .SelectMany(provider => provider.Options);

        return _tenantRegistryLifecycle.StartAsync(tenantCreationOptions, cancellationToken);
    }

    public Task StopAsync(CancellationToken cancellationToken) =>
        _tenantRegistryLifecycle.StopAsync(cancellationToken);
}
