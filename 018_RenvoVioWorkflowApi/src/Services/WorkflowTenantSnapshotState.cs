/*
 * Shares one tenant set among many snapshots and runs a cleanup callback once the set is obsolete
 * and no snapshot is in use. UseSnapshot counts a user and returns a snapshot whose disposal gives
 * that count back. MarkAsObsoleteAsync stops new snapshots from being handed out. Whichever of the
 * two finishes last triggers cleanup, once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Api.Exceptions;

namespace RenvoVio.Workflow.Api.Services;

internal sealed class WorkflowTenantSnapshotState
{
    private int _isObsolete;
    private int _cleanupStarted;
    private int _usageCount;

    private readonly Func<WorkflowTenantSnapshotState, Task> _cleanupFunc;
    private readonly IWorkflowTenant[] _tenants;

    public WorkflowTenantSnapshotState(
        IWorkflowTenant[] tenants,
        Func<WorkflowTenantSnapshotState, Task> cleanupFunc
    )
    {
        TenantRegistry.EnsureTenantsCorrect(tenants);

        _cleanupFunc = cleanupFunc;
        _tenants = tenants;
    }

    public IReadOnlyCollection<IWorkflowTenant> Tenants => _tenants;

    /// <summary>
    /// Rebuilt on every access.
    /// </summary>
    public IReadOnlyCollection<string> TenantIds => _tenants
        .SelectMany(tenant => tenant.Ids)
        .ToArray();

    public IWorkflowTenantSnapshot UseSnapshot()
    {
        if (Volatile.Read(ref _isObsolete) == 1)
        {
            throw new SnapshotIsObsoleteException();
        }

        // Counting before the re-check closes the gap where the state turns obsolete just after
        // the first check: either cleanup sees this count and waits, or the re-check sees
        // obsolete.
        Interlocked.Increment(ref _usageCount);
        var isUsageReleaseRequired = true;

        try
        {
            if (Volatile.Read(ref _isObsolete) == 1)
            {
                throw new SnapshotIsObsoleteException();
            }

            var snapshot = new WorkflowTenantSnapshot(_tenants, ReleaseSnapshotAsync);
            isUsageReleaseRequired = false;

            return snapshot;
        }
        finally
        {
            if (isUsageReleaseRequired)
            {
                // If the re-check or the snapshot constructor throws, the count is given back,
                // which may run cleanup synchronously here.
                ReleaseSnapshotAsync().GetAwaiter().GetResult();
            }
        }
    }

    public async Task MarkAsObsoleteAsync()
    {
        Volatile.Write(ref _isObsolete, 1);
        await TryCleanupAsync().ConfigureAwait(false);
    }

    private async Task ReleaseSnapshotAsync()
    {
        Interlocked.Decrement(ref _usageCount);
        await TryCleanupAsync().ConfigureAwait(false);
    }

    private async Task TryCleanupAsync()
    {
        if (Volatile.Read(ref _isObsolete) == 0 ||
            Volatile.Read(ref _usageCount) != 0)
        {
            return;
        }

        // Release and obsolete marking can both reach this point at once; the exchange lets only
        // one of them run cleanup.
        if (Interlocked.Exchange(ref _cleanupStarted, 1) == 0)
        {
            await _cleanupFunc(this).ConfigureAwait(false);
        }
    }
}
