/*
 * Tracks tenant shutdowns so that tenants cannot be registered against ids or runtimes still
 * shutting down, and so that a runtime with an active reservation is not reserved twice.
 * CreateShutdownPlan reserves tenants not yet reserved, returns the tasks of shutdowns already in
 * progress, and gives failed ones a fresh reservation. The caller then runs ShutdownTenantAsync
 * and calls ReleaseShutdownReservation for each new reservation. A failed release keeps the
 * reservation and the id counts. A successful release clears them and marks the tenant completed,
 * so later plans skip it until ClearCompletedShutdownsFor or PruneCompletedShutdowns removes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Api.Services;

internal sealed class WorkflowTenantShutdownCoordinator
{
    /// <summary>
    /// Throws on the first id that still has a reservation count; ids compare ordinally, and empty
    /// input passes.
    /// </summary>
    public void EnsureTenantIdsCanBeRegistered(IEnumerable<string> tenantIds)
    {
        var registeredTenantId = tenantIds.FirstOrDefault(
            tenantId => _tenantIdShutdownReservationCounts.ContainsKey(tenantId)
        );

        if (registeredTenantId != null)
        {
            throw new System.InvalidOperationException(
                "Workflow tenant '" +
                registeredTenantId +
                "' cannot be registered while shutdown is in progress."
            );
        }
    }

    /// <summary>
    /// Ids are checked first, then runtimes by reference, so a tenant with new ids is still refused
    /// if its runtime has a reservation.
    /// </summary>
    public void EnsureTenantsCanBeRegistered(IWorkflowTenant[] tenants)
    {
        EnsureTenantIdsCanBeRegistered(tenants.SelectMany(tenant => tenant.Ids));

        var shutdownStartedTenant = tenants.FirstOrDefault(tenant =>
            _tenantRuntimeShutdownReservations.ContainsKey(tenant.WorkflowRuntime)
        );

        if (shutdownStartedTenant != null)
        {
            throw new System.InvalidOperationException(
                "Workflow tenant '" +
                string.Join(", ", shutdownStartedTenant.Ids) +
                "' cannot be registered while its workflow runtime shutdown is in progress."
            );
        }
    }

    /// <summary>
    /// Forgets completed shutdowns for these tenants, so a later plan will include them again.
    /// </summary>
    public void ClearCompletedShutdownsFor(IEnumerable<IWorkflowTenant> tenants)
    {
        foreach (var tenant in tenants)
        {
            _completedShutdownTenants.Remove(tenant);
        }
    }

    /// <summary>
    /// Drops completed entries for tenants that are no longer reachable, compared by reference, so
    /// the set stops holding them.
    /// </summary>
    public void PruneCompletedShutdowns(IEnumerable<IWorkflowTenant> reachableTenants)
    {
        var reachableTenantSet = reachableTenants.ToHashSet(ReferenceEqualityComparer.Instance);

        _completedShutdownTenants.RemoveWhere(tenant => !reachableTenantSet.Contains(tenant));
    }

    public WorkflowTenantShutdownPlan CreateShutdownPlan(
        IEnumerable<IWorkflowTenant> tenants,
        bool includeFailedShutdowns
    )
    {
        var reservations = new List<WorkflowTenantShutdownReservation>();
        var existingShutdownTasks = new List<Task>();
        // With includeFailedShutdowns, every tenant still holding a reservation, whether in
        // progress or failed, is added to the requested ones so that failed shutdowns are retried.
        var tenantsToShutdown = includeFailedShutdowns
            ? _tenantRuntimeShutdownReservations.Values
                .Select(reservation => reservation.Tenant)
                .Concat(tenants)
            : tenants;

        // Distinct by reference collapses a tenant that is listed twice, or both requested and
        // reserved, to one entry. ToArray materialises the query before the loop adds to the
        // reservation dictionary it reads from.
        foreach (var tenant in tenantsToShutdown.Distinct<IWorkflowTenant>(ReferenceEqualityComparer.Instance).ToArray())
        {
            if (_completedShutdownTenants.Contains(tenant))
            {
                continue;
            }

            // Reservations are keyed by runtime, so when two tenant objects share one runtime the
            // second just waits on the first one's task.
            if (_tenantRuntimeShutdownReservations.TryGetValue(
                    tenant.WorkflowRuntime,
                    out var activeReservation
                ))
            {
                // A failed tenant gets a new reservation because the old task has already faulted;
                // removing it from the failed set means one retry per plan.
                if (_failedShutdownTenants.Remove(tenant))
                {
                    reservations.Add(RetryTenantShutdown(tenant));
                }
                else
                {
                    existingShutdownTasks.Add(activeReservation.Task);
                }

                continue;
            }

            reservations.Add(ReserveTenantShutdown(tenant));
        }

        return new WorkflowTenantShutdownPlan(reservations.ToArray(), existingShutdownTasks.ToArray());
    }

    /// <summary>
    /// Counts each id, since several reservations can cover one id, then claims the runtime;
    /// Dictionary.Add would throw on an already reserved runtime, which the caller checks first.
    /// </summary>
    private WorkflowTenantShutdownReservation ReserveTenantShutdown(IWorkflowTenant tenant)
    {
        var reservation = new WorkflowTenantShutdownReservation(tenant);

        foreach (var tenantId in tenant.Ids)
        {
            _tenantIdShutdownReservationCounts.TryGetValue(tenantId, out var reservationCount);
            _tenantIdShutdownReservationCounts[tenantId] = reservationCount + 1;
        }

        _tenantRuntimeShutdownReservations.Add(tenant.WorkflowRuntime, reservation);

        return reservation;
    }

    /// <summary>
    /// Replaces the failed reservation but leaves the id counts untouched, because a failed release
    /// kept them: an id at count 1 stays at 1 across any number of retries.
    /// </summary>
    private WorkflowTenantShutdownReservation RetryTenantShutdown(IWorkflowTenant tenant)
    {
        var reservation = new WorkflowTenantShutdownReservation(tenant);
        _tenantRuntimeShutdownReservations[tenant.WorkflowRuntime] = reservation;

        return reservation;
    }

    /// <summary>
    /// Turns a synchronous throw from ShutdownAsync into a faulted task, so callers handle every
    /// failure by awaiting.
    /// </summary>
    public static Task ShutdownTenantAsync(IWorkflowTenant tenant)
    {
        try
        {
            return tenant.ShutdownAsync();
        }
        catch (System.Exception e)
        {
            return Task.FromException(e);
        }
    }

    /// <summary>
    /// Call once per new reservation after its shutdown ends, passing the exception or null.
    /// </summary>
    public void ReleaseShutdownReservation(
        WorkflowTenantShutdownReservation reservation,
        System.Exception? shutdownException)
    {
        var tenant = reservation.Tenant;

        // On failure the runtime entry and id counts stay in place, so those ids remain blocked
        // from registration and a plan with includeFailedShutdowns retries the tenant.
        if (shutdownException != null)
        {
            _failedShutdownTenants.Add(tenant);
            reservation.SetFailed(shutdownException);
            return;
        }

        // Decrements each id and removes it at zero: a count of 2 becomes 1 and still blocks
        // registration, while a count of 1 is removed and unblocks the id.
        foreach (var tenantId in tenant.Ids)
        {
            if (_tenantIdShutdownReservationCounts.TryGetValue(tenantId, out var reservationCount))
            {
                if (reservationCount == 1)
                {
                    _tenantIdShutdownReservationCounts.Remove(tenantId);
                }
                else
                {
                    _tenantIdShutdownReservationCounts[tenantId] = reservationCount - 1;
                }
            }
        }

        _tenantRuntimeShutdownReservations.Remove(tenant.WorkflowRuntime);
        _failedShutdownTenants.Remove(tenant);
        _completedShutdownTenants.Add(tenant);
        // The task completes after the bookkeeping is updated, and continuations run
        // asynchronously rather than inside this call.
        reservation.SetCompleted();
    }

    /// <summary>
    /// Per id, the number of active or failed reservations that include it; an id is present only
    /// while its count is at least 1.
    /// </summary>
    private readonly Dictionary<string, int> _tenantIdShutdownReservationCounts =
        new(StringComparer.Ordinal);

    private readonly Dictionary<WorkflowRuntime, WorkflowTenantShutdownReservation>
        _tenantRuntimeShutdownReservations = new(ReferenceEqualityComparer.Instance);

    private readonly HashSet<IWorkflowTenant> _failedShutdownTenants =
        new(ReferenceEqualityComparer.Instance);

    private readonly HashSet<IWorkflowTenant> _completedShutdownTenants =
        new(ReferenceEqualityComparer.Instance);
}

/// <summary>
/// Result of CreateShutdownPlan: reservations the caller must run and release, and tasks of
/// shutdowns already running that it should await.
/// </summary>
internal sealed class WorkflowTenantShutdownPlan
{
    public static WorkflowTenantShutdownPlan Empty { get; } =
        new(System.Array.Empty<WorkflowTenantShutdownReservation>(), System.Array.Empty<Task>());

    public WorkflowTenantShutdownPlan(
        WorkflowTenantShutdownReservation[] newReservations,
        Task[] existingShutdownTasks
    )
    {
        NewReservations = newReservations;
        ExistingShutdownTasks = existingShutdownTasks;
    }

    public WorkflowTenantShutdownReservation[] NewReservations { get; }

    public Task[] ExistingShutdownTasks { get; }
}

/// <summary>
/// Handle for one shutdown attempt; its Task completes or faults when the coordinator releases it,
/// and only the first outcome takes effect.
/// </summary>
internal sealed class WorkflowTenantShutdownReservation
{
    private readonly TaskCompletionSource<bool> _completionSource =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public WorkflowTenantShutdownReservation(IWorkflowTenant tenant)
    {
        Tenant = tenant;
    }

    public IWorkflowTenant Tenant { get; }

    public Task Task => _completionSource.Task;

    public void SetCompleted() => _completionSource.TrySetResult(true);

    public void SetFailed(System.Exception exception) => _completionSource.TrySetException(exception);
}
