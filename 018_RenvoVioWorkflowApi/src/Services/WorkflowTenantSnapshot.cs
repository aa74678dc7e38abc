/*
 * A fixed tenant set with lookup by id; disposing it runs the supplied callback at most once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Api.Exceptions;

namespace RenvoVio.Workflow.Api.Services;

internal sealed class WorkflowTenantSnapshot : IWorkflowTenantSnapshot
{
    private int _disposed;
    private readonly Func<Task> _onDispose;
    private readonly Dictionary<string, IWorkflowTenant> _tenantsById;

    public WorkflowTenantSnapshot(IWorkflowTenant[] tenants, Func<Task> onDispose)
    {
        TenantRegistry.EnsureTenantsCorrect(tenants);
        _onDispose = onDispose;

        // ToDictionary throws on a duplicate id across tenants; keys use the default string
        // comparer, which is ordinal.
        _tenantsById = tenants
            .SelectMany(tenant => tenant.Ids.Select(id => (Id: id, Tenant: tenant)))
            .ToDictionary(
                tuple => tuple.Id,
                tuple => tuple.Tenant
            );

        Tenants = Array.AsReadOnly(tenants.ToArray());
        TenantIds = Array.AsReadOnly(_tenantsById.Keys.ToArray());

        // Single-tenant only when there is exactly one tenant and one of its ids is the empty
        // string.
        IsSingleTenant =
            tenants.Length == 1 && tenants.Single().Ids.Contains(string.Empty, StringComparer.Ordinal);
    }

    public IReadOnlyCollection<IWorkflowTenant> Tenants { get; }
    public IReadOnlyCollection<string> TenantIds { get; }

    public bool IsSingleTenant { get; }

    /// <summary>
    /// Validates the id against single-tenant mode first, and throws a not-found exception rather
    /// than returning null.
    /// </summary>
    public IWorkflowTenant GetTenant(string id)
    {
        TenantRegistry.EnsureTenantIdCorrect(id, IsSingleTenant);

        if (!_tenantsById.TryGetValue(id, out var tenant))
        {
            throw new WorkflowTenantNotFoundException(id);
        }

        return tenant;
    }

    /// <summary>
    /// Blocks on the async path, so the callback still runs at most once however disposal is
    /// called.
    /// </summary>
    public void Dispose() =>
        DisposeAsync().AsTask().Wait();

    public async ValueTask DisposeAsync()
    {
        // The exchange lets only the first of repeated or concurrent disposals run the callback.
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        await _onDispose().ConfigureAwait(false);
    }
}
