/*
 * Keeps the set of workflow tenants and publishes it as immutable snapshots that readers take
 * without locking, while one async lock serializes start, stop, registration, unregistration and
 * cleanup. Each change builds a new tenant array, checks ids, licensing and the shutdown
 * coordinator, starts registry-owned tenants, and only then swaps the current snapshot. The
 * replaced snapshot is parked in a set of obsolete snapshots and marked obsolete after the lock is
 * released. CleanupAsync is the callback given to every snapshot; it shuts down registry-owned
 * tenants of a retired snapshot that no other live snapshot still references. Tenants can only be
 * changed while the four-state lifecycle is Started, and static helpers validate tenant ids.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using RenvoVio.Workflow.Api.Exceptions;
using RenvoVio.Workflow.Api.Options;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Api.Services;

internal sealed class TenantRegistry : IWorkflowTenantRegistry,
                                       IWorkflowTenantRegistryLifecycle
{
    /// <summary>
    /// Upper bound checked by ValidateTenantId: a 128-character id passes and a 129-character id
    /// fails.
    /// </summary>
    internal const int MaxTenantIdLength = 128;

    /// <summary>
    /// Binary semaphore used as an async lock around every read-modify-write of the fields below.
    /// Shutdown awaits and MarkAsObsoleteAsync run after it is released, because CleanupAsync and
    /// ShutdownTenantAndReleaseReservationAsync take it themselves.
    /// </summary>
    private readonly SemaphoreSlim _semaphoreSlim = new(1, 1);

    private readonly IServiceProvider _services;

    private readonly LicenseProvider _licenseProvider;

    /// <summary>
    /// The authoritative tenant list, replaced as a whole under the lock and never edited in place;
    /// after each change it holds the same tenants as _currentSnapshot.
    /// </summary>
    private IWorkflowTenant[] _tenants;

    /// <summary>
    /// Read and written through Volatile so that GetSnapshot and the lookups outside the lock see a
    /// fully built snapshot.
    /// </summary>
    private WorkflowTenantSnapshotState _currentSnapshot;

    private TenantRegistry.TenantRegistryLifecycleState _lifecycleState =
        TenantRegistry.TenantRegistryLifecycleState.Stopped;

    /// <summary>
    /// Task of the stop in progress, which lets a StopAsync call that arrives during Stopping await
    /// the same outcome; MarkAsStoppedAsync clears it.
    /// </summary>
    private Task? _stopTask;

    private readonly WorkflowTenantShutdownCoordinator _shutdownCoordinator =
        new();

    /// <summary>
    /// Used as a concurrent set (the byte is ignored) of snapshots that have been replaced but not
    /// yet cleaned up; their tenants still count as in use when shutdowns are chosen.
    /// </summary>
    private readonly ConcurrentDictionary<WorkflowTenantSnapshotState, byte> _obsoleteSnapshots = new();

    public TenantRegistry(IServiceProvider services,
                          LicenseProvider licenseProvider)
    {
        _services        = services;
        _licenseProvider = licenseProvider;

        // Starting with an empty list and an empty snapshot lets GetSnapshot work before
        // StartAsync has run.
        _tenants         = [];
        _currentSnapshot = new WorkflowTenantSnapshotState(
            [],
            CleanupAsync);
    }

    /// <summary>
    /// If tenants already exist from an earlier start, they are restarted and the options are
    /// ignored; otherwise tenants are created from the options. A call while Started returns
    /// without doing anything.
    /// </summary>
    public async Task StartAsync(
        IEnumerable<WorkflowTenantCreationOptions> options,
        CancellationToken                          cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Materialized once so the caller's sequence is enumerated a single time for the null
        // check, validation and creation.
        var optionsArray = options.ToArray();

        EnsureTenantCreationOptionsAreNotNull(optionsArray);

        // Kept outside the try block so it is marked obsolete only after the lock is released.
        WorkflowTenantSnapshotState? obsoleteSnapshot = null;

        await _semaphoreSlim.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // TryBeginTenantRegistryStart proceeds only from Stopped, so on failure the catch
            // returns the registry to Stopped.
            var previousLifecycleState = _lifecycleState;

            if (!TryBeginTenantRegistryStart())
            {
                return;
            }

            try
            {
                // _tenants can only be non-empty here after an earlier start, because registration
                // requires Started and stopping does not clear the list.
                if (_tenants.Length != 0)
                {
                    await StartRegistryLifecycleTenantsAsync(_tenants)
                        .ConfigureAwait(false);

                    // These tenants are running again, so the coordinator's records of their
                    // completed shutdowns are cleared.
                    _shutdownCoordinator.ClearCompletedShutdownsFor(_tenants);
                }
                else if (optionsArray.Length != 0)
                {
                    EnsureTenantCreationOptionsCanBeRegistered(optionsArray);

                    var tenants = CreateTenantsFromOptions(optionsArray);

                    obsoleteSnapshot = await RegisterTenantsCoreAsync(tenants)
                        .ConfigureAwait(false);
                }

                // Also reached when there are neither existing tenants nor options, leaving a
                // started registry with no tenants.
                _lifecycleState = TenantRegistry.TenantRegistryLifecycleState.Started;
            }
            catch
            {
                _lifecycleState = previousLifecycleState;
                throw;
            }
        }
        finally
        {
            _semaphoreSlim.Release();
        }

        // Set only on the first-creation path; the restart path publishes no new snapshot.
        if (obsoleteSnapshot is not null)
        {
            await obsoleteSnapshot.MarkAsObsoleteAsync().ConfigureAwait(false);
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // The plan, completion source and join task are captured under the lock, and the shutdown
        // work runs after the lock is released.
        var        shutdownPlan = WorkflowTenantShutdownPlan.Empty;
        TaskCompletionSource<bool>? stopCompletionSource = null;
        Task?      stopTask     = null;

        await _semaphoreSlim.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            switch (_lifecycleState)
            {
                // Plans shutdown of every registry-owned tenant in the current and obsolete
                // snapshots, including tenants whose earlier shutdown failed.
                case TenantRegistryLifecycleState.Started:
                    _lifecycleState = TenantRegistry.TenantRegistryLifecycleState.Stopping;

                    shutdownPlan = _shutdownCoordinator.CreateShutdownPlan(
                        GetRegistryLifecycleTenantsForShutdown(),
                        includeFailedShutdowns: true);

                    // RunContinuationsAsynchronously keeps the continuations of joined callers
                    // from running inline inside TrySetResult or TrySetException.
                    stopCompletionSource = new TaskCompletionSource<bool>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    
                    _stopTask = stopCompletionSource.Task;
                    break;
                case TenantRegistryLifecycleState.Stopping:
                    // A concurrent caller joins the stop in progress and observes its result or
                    // exception.
                    stopTask = _stopTask ?? Task.CompletedTask;
                    break;
                case TenantRegistryLifecycleState.Stopped:
                    // Even with no tenants, the plan can hold reservations or running shutdown
                    // tasks that the coordinator still knows of; the stop proceeds only if there
                    // is something to wait for.
                    shutdownPlan = _shutdownCoordinator.CreateShutdownPlan(
                        [],
                        includeFailedShutdowns: true);

                    if (shutdownPlan.NewReservations.Length == 0
                        && shutdownPlan.ExistingShutdownTasks.Length == 0)
                    {
                        return;
                    }

                    _lifecycleState = TenantRegistry.TenantRegistryLifecycleState.Stopping;

                    stopCompletionSource = new TaskCompletionSource<bool>(
                        TaskCreationOptions.RunContinuationsAsynchronously);

                    _stopTask = stopCompletionSource.Task;
                    break;
                case TenantRegistryLifecycleState.Starting:
                    throw new InvalidOperationException(
                        "Workflow tenant registry cannot be stopped while it is starting.");
                default:
                    throw new InvalidOperationException(
                        $"Unsupported workflow tenant registry lifecycle state '{_lifecycleState}'.");
            }
        }
        finally
        {
            _semaphoreSlim.Release();
        }

        if (stopTask is not null)
        {
            await stopTask.ConfigureAwait(false);
            return;
        }

        if (stopCompletionSource is null)
        {
            return;
        }

        try
        {
            // Starts one shutdown per new reservation. WhenAll waits for these and for shutdowns
            // already running, and throws only after all of them settle.
            var shutdownTasks = shutdownPlan.NewReservations.Select(
                ShutdownTenantAndReleaseReservationAsync).ToArray();

            await Task.WhenAll(
                [
                    ..shutdownPlan.ExistingShutdownTasks,
                    ..shutdownTasks
                ]).ConfigureAwait(false);

            // Stopped is set on success and also in the catch, so a failed stop still permits a
            // later StartAsync or StopAsync; joined callers receive the same exception that is
            // rethrown here.
            await MarkAsStoppedAsync().ConfigureAwait(false);

            stopCompletionSource.TrySetResult(true);
        }
        catch (Exception exception)
        {
            try
            {
                await MarkAsStoppedAsync().ConfigureAwait(false);
            }
            finally
            {
                stopCompletionSource.TrySetException(exception);
            }

            throw;
        }
    }

    /// <summary>
    /// Materializes the sequence and defers to the array overload, which validates the options,
    /// creates the tenants and returns them.
    /// </summary>
    public Task<IReadOnlyCollection<IWorkflowTenant>> RegisterTenantsAsync(
        IEnumerable<WorkflowTenantCreationOptions> options)
    {
        ArgumentNullException.ThrowIfNull(options);

        return RegisterTenantsAsync(options.ToArray());
    }

    public async Task<IReadOnlyCollection<IWorkflowTenant>> RegisterTenantsAsync(
        params WorkflowTenantCreationOptions[] options)
    {
        ArgumentNullException.ThrowIfNull(options);

        EnsureTenantCreationOptionsAreNotNull(options);

        // An empty request returns an empty collection without taking the lock or checking the
        // lifecycle state.
        if (options.Length == 0)
        {
            return [];
        }

        WorkflowTenantSnapshotState obsoleteSnapshot;
        IWorkflowTenant[]           tenants;

        await _semaphoreSlim.WaitAsync().ConfigureAwait(false);

        try
        {
            // Registration is allowed only while Started; the options checks run under the lock so
            // they compare against the current _tenants.
            EnsureTenantMutationAllowed();
            EnsureTenantCreationOptionsCanBeRegistered(options);

            tenants = CreateTenantsFromOptions(options);

            obsoleteSnapshot = await RegisterTenantsCoreAsync(tenants)
                .ConfigureAwait(false);
        }
        finally
        {
            _semaphoreSlim.Release();
        }

        // The replaced snapshot is marked obsolete after the lock is released.
        await obsoleteSnapshot.MarkAsObsoleteAsync().ConfigureAwait(false);

        return tenants;
    }

    public Task RegisterTenantsAsync(IEnumerable<IWorkflowTenant> tenants)
    {
        ArgumentNullException.ThrowIfNull(tenants);

        return RegisterTenantsAsync(tenants.ToArray());
    }

    /// <summary>
    /// Registers tenants that are already built; the coordinator and licence checks run inside
    /// RegisterTenantsCoreAsync.
    /// </summary>
    public async Task RegisterTenantsAsync(params IWorkflowTenant[] tenants)
    {
        ArgumentNullException.ThrowIfNull(tenants);

        EnsureTenantsAreNotNull(tenants);

        if (tenants.Length == 0)
        {
            return;
        }

        WorkflowTenantSnapshotState obsoleteSnapshot;

        await _semaphoreSlim.WaitAsync().ConfigureAwait(false);

        try
        {
            EnsureTenantMutationAllowed();

            obsoleteSnapshot = await RegisterTenantsCoreAsync(tenants)
                .ConfigureAwait(false);
        }
        finally
        {
            _semaphoreSlim.Release();
        }

        await obsoleteSnapshot.MarkAsObsoleteAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The steps are ordered so that nothing is published until every check and start has
    /// succeeded: if StartRegistryLifecycleTenantsAsync throws, _tenants and the current snapshot
    /// stay unchanged. The previous snapshot is returned to the caller for marking, and it is added
    /// to the obsolete set first so its tenants stay counted as in use until it is cleaned up.
    /// </summary>
    private async Task<WorkflowTenantSnapshotState> RegisterTenantsCoreAsync(
        IWorkflowTenant[] tenants)
    {
        var currentSnapshot = Volatile.Read(ref _currentSnapshot);

        // New tenants are appended after the existing ones in order, for example [A] plus [B, C]
        // gives [A, B, C].
        IWorkflowTenant[] combinedTenants = [.._tenants, ..tenants];

        var newSnapshot = new WorkflowTenantSnapshotState(
            combinedTenants,
            CleanupAsync);
        
        _shutdownCoordinator.EnsureTenantsCanBeRegistered(tenants);
        _licenseProvider.EnsureMultitenancySupported(newSnapshot.TenantIds);

        await StartRegistryLifecycleTenantsAsync(tenants)
            .ConfigureAwait(false);

        _shutdownCoordinator.ClearCompletedShutdownsFor(tenants);

        _tenants = combinedTenants;

        Volatile.Write(ref _currentSnapshot, newSnapshot);
        _obsoleteSnapshots.TryAdd(currentSnapshot, 0);

        return currentSnapshot;
    }

    /// <summary>
    /// The factory is resolved from the service provider on every call, and each option produces
    /// exactly one tenant in the same order.
    /// </summary>
    private IWorkflowTenant[] CreateTenantsFromOptions(
        IEnumerable<WorkflowTenantCreationOptions> options)
    {
        var factory = _services.GetRequiredService<IWorkflowTenantFactory>();

        return options.Select(factory.Create).ToArray();
    }

    /// <summary>
    /// Throws for the first null element and reports it as the options argument.
    /// </summary>
    private static void EnsureTenantCreationOptionsAreNotNull(
        IEnumerable<WorkflowTenantCreationOptions> options)
    {
        foreach (var option in options)
        {
            if (option is null)
            {
                throw new ArgumentNullException(nameof(options));
            }
        }
    }

    /// <summary>
    /// Checks each option on its own, then checks the ids of existing tenants together with the new
    /// ones. For example, an existing tenant "a" plus a new option with "a" fails as a duplicate,
    /// and a new "" alongside any other id fails as reserved.
    /// </summary>
    private void EnsureTenantCreationOptionsCanBeRegistered(
        IEnumerable<WorkflowTenantCreationOptions> options)
    {
        var newTenantIds = new List<string>();

        foreach (var option in options)
        {
            if (option is null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            EnsureTenantCreationOptionsCorrect(option);

            newTenantIds.AddRange(option.TenantIds);
        }

        var allTenantIds = _tenants.SelectMany(tenant => tenant.Ids)
                                   .Concat(newTenantIds)
                                   .ToArray();

        EnsureTenantIdsCorrect(allTenantIds);

        _shutdownCoordinator.EnsureTenantIdsCanBeRegistered(newTenantIds);
        _licenseProvider.EnsureMultitenancySupported(allTenantIds);
    }

    private static void EnsureTenantCreationOptionsCorrect(
        WorkflowTenantCreationOptions options)
    {
        // A null or empty id array is rejected before the per-id checks run.
        if (options.TenantIds is null
            || options.TenantIds.Length == 0)
        {
            throw new IncorrectWorkflowTenantConfigurationException(
                "Workflow tenant must have at least one id.");
        }

        EnsureTenantIdsCorrect(options.TenantIds);
    }

    /// <summary>
    /// Only tenants whose lifecycle the registry owns are started; the others are left untouched.
    /// Starts are launched one after another without awaiting, so they run concurrently. If one
    /// fails, including a synchronous throw from StartAsync that stops the loop, every start
    /// already launched is rolled back before the error is rethrown.
    /// </summary>
    private static async Task StartRegistryLifecycleTenantsAsync(
        IEnumerable<IWorkflowTenant> tenants)
    {
        var startTasks = new List<(IWorkflowTenant Tenant, Task Task)>();

        try
        {
            foreach (var tenant in tenants.Where(
                         tenant => tenant.LifecycleOwnership ==
                                   WorkflowTenantLifecycleOwnership.Registry))
            {
                startTasks.Add((tenant, tenant.StartAsync()));
            }

            await Task.WhenAll(startTasks.Select(start => start.Task))
                      .ConfigureAwait(false);
        }
        catch
        {
            await RollbackStartedTenantsAsync(startTasks).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// First lets every launched start settle and ignores their errors. It then shuts down only the
    /// tenants whose start ran to completion and also ignores shutdown errors, so the caller still
    /// sees the original failure.
    /// </summary>
    private static async Task RollbackStartedTenantsAsync(
        IEnumerable<(IWorkflowTenant Tenant, Task Task)> startTasks)
    {
        var startTaskList = startTasks.ToArray();

        try
        {
            await Task.WhenAll(startTaskList.Select(start => start.Task))
                      .ConfigureAwait(false);
        }
        catch
        {
            // The original startup failure is more useful than failures from
            // tenants that may not have completed startup.
        }

        try
        {
            await Task.WhenAll(
                          startTaskList
                              .Where(start => start.Task.Status ==
                                              TaskStatus.RanToCompletion)
                              .Select(start => start.Tenant.ShutdownAsync())
                              .ToArray())
                      .ConfigureAwait(false);
        }
        catch
        {
            // Preserve the original startup failure for the caller.
        }
    }

    private static void EnsureTenantsAreNotNull(
        IEnumerable<IWorkflowTenant> tenants)
    {
        foreach (var tenant in tenants)
        {
            if (tenant is null)
            {
                throw new ArgumentNullException(nameof(tenants));
            }
        }
    }

    /// <summary>
    /// Materializes the sequence and defers to the array overload.
    /// </summary>
    public Task UnregisterTenantsAsync(
        IEnumerable<IWorkflowTenant> tenants)
    {
        ArgumentNullException.ThrowIfNull(tenants);

        return UnregisterTenantsAsync(tenants.ToArray());
    }

    /// <summary>
    /// Tenants are matched by reference. Any that are not registered are ignored, and if none
    /// match, the method returns with nothing changed; the return inside the try still releases the
    /// lock in the finally. Removed tenants are not shut down here but later, when CleanupAsync
    /// runs for the retired snapshot.
    /// </summary>
    public async Task UnregisterTenantsAsync(params IWorkflowTenant[] tenants)
    {
        ArgumentNullException.ThrowIfNull(tenants);

        EnsureTenantsAreNotNull(tenants);

        if (tenants.Length == 0)
        {
            return;
        }

        WorkflowTenantSnapshotState obsoleteSnapshot;

        await _semaphoreSlim.WaitAsync().ConfigureAwait(false);

        try
        {
            EnsureTenantMutationAllowed();

            var currentSnapshot = Volatile.Read(ref _currentSnapshot);

            var removedTenants = _tenants.Where(
                                              tenant => tenants.Contains(
                                                  tenant,
                                                  ReferenceEqualityComparer
                                                      .Instance))
                                          .ToArray();

            if (removedTenants.Length == 0)
            {
                return;
            }

            var remainingTenants = _tenants.Where(
                                                tenant => !tenants.Contains(
                                                    tenant,
                                                    ReferenceEqualityComparer
                                                        .Instance))
                                            .ToArray();

            var newSnapshot = new WorkflowTenantSnapshotState(
                remainingTenants,
                CleanupAsync);

            // The licence is checked against the remaining ids before anything is published, so a
            // rejection leaves the registry unchanged.
            _licenseProvider.EnsureMultitenancySupported(
                newSnapshot.TenantIds);

            _tenants = remainingTenants;

            Volatile.Write(ref _currentSnapshot, newSnapshot);
            _obsoleteSnapshots.TryAdd(currentSnapshot, 0);

            obsoleteSnapshot = currentSnapshot;
        }
        finally
        {
            _semaphoreSlim.Release();
        }

        await obsoleteSnapshot.MarkAsObsoleteAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The fast path takes no lock. If the snapshot read here was replaced and marked obsolete
    /// before UseSnapshot ran, the retry runs under the lock. Because only replaced snapshots are
    /// marked obsolete, and replacement happens only under the lock, the snapshot read there has
    /// not been retired.
    /// </summary>
    public IWorkflowTenantSnapshot GetSnapshot()
    {
        try
        {
            return Volatile.Read(ref _currentSnapshot).UseSnapshot();
        }
        catch (SnapshotIsObsoleteException)
        {
            _semaphoreSlim.Wait();

            try
            {
                return Volatile.Read(ref _currentSnapshot).UseSnapshot();
            }
            finally
            {
                _semaphoreSlim.Release();
            }
        }
    }

    /// <summary>
    /// Runs as the cleanup callback of every snapshot and does its work only for snapshots in the
    /// obsolete set.
    /// </summary>
    private async Task CleanupAsync(WorkflowTenantSnapshotState snapshot)
    {
        await _semaphoreSlim.WaitAsync().ConfigureAwait(false);

        WorkflowTenantShutdownReservation[] reservations;

        try
        {
            // TryRemove ensures each retired snapshot is cleaned up at most once, and it skips the
            // current snapshot and any snapshot that was never retired.
            if (!_obsoleteSnapshots.TryRemove(snapshot, out _))
            {
                return;
            }

            // The snapshot has already been removed from the obsolete set, so its own tenants do
            // not count. For example, if snapshot [A, B] is retired after B was unregistered, A is
            // kept because the current snapshot holds it, and B is shut down if the registry owns
            // it and no other retired snapshot holds it.
            var tenantsToShutdown = GetTenantsNotUsedByActiveSnapshots(
                                        snapshot.Tenants)
                                    .Where(
                                        tenant =>
                                            tenant.LifecycleOwnership ==
                                            WorkflowTenantLifecycleOwnership
                                                .Registry)
                                    .ToArray();
                        
            // Passes false where StopAsync passes true, so this plan is built without the
            // failed-shutdown entries.
            var shutdownPlan = _shutdownCoordinator.CreateShutdownPlan(
                tenantsToShutdown,
                includeFailedShutdowns: false);

            reservations = shutdownPlan.NewReservations;

            // Completed-shutdown records are pruned against the registry-owned tenants that are
            // still referenced.
            _shutdownCoordinator.PruneCompletedShutdowns(
                GetRegistryLifecycleTenantsForShutdown());
        }
        finally
        {
            _semaphoreSlim.Release();
        }

        // The shutdowns run after the lock is released, because each one takes the lock again to
        // release its reservation.
        await Task.WhenAll(
                      reservations.Select(
                          ShutdownTenantAndReleaseReservationAsync))
                  .ConfigureAwait(false);
    }

    private IWorkflowTenant[] GetTenantsNotUsedByActiveSnapshots(
        IEnumerable<IWorkflowTenant> tenants)
    {
        // Collects tenants from every retired-but-uncleaned snapshot and from the current
        // snapshot, compared by reference.
        var activeSnapshotTenants = _obsoleteSnapshots.Keys
                                                      .SelectMany(snapshot =>
                                                          snapshot.Tenants)
                                                      .Concat(Volatile
                                                          .Read(ref
                                                              _currentSnapshot)
                                                          .Tenants)
                                                      .ToHashSet(
                                                          ReferenceEqualityComparer
                                                              .Instance);

        return tenants.Where(
                          tenant => !activeSnapshotTenants.Contains(tenant))
                      .ToArray();
    }

    /// <summary>
    /// Only Stopped moves to Starting. Started reports false, so StartAsync becomes a no-op, and
    /// the other two states throw.
    /// </summary>
    private bool TryBeginTenantRegistryStart()
    {
        switch (_lifecycleState)
        {
            case TenantRegistryLifecycleState.Stopped:
                _lifecycleState = TenantRegistryLifecycleState.Starting;
                return true;
            case TenantRegistryLifecycleState.Started:
                return false;
            case TenantRegistryLifecycleState.Starting:
                throw new InvalidOperationException(
                    "Workflow tenant registry cannot be started while it is already starting.");
            case TenantRegistryLifecycleState.Stopping:
                throw new InvalidOperationException(
                    "Workflow tenant registry cannot be started while it is stopping.");
            default:
                throw new InvalidOperationException(
                    $"Unsupported workflow tenant registry lifecycle state '{_lifecycleState}'.");
        }
    }

    /// <summary>
    /// Any shutdown exception is captured so that the reservation is always released and the
    /// coordinator is told the outcome. The exception is then rethrown with its original stack
    /// trace through ExceptionDispatchInfo.
    /// </summary>
    private async Task ShutdownTenantAndReleaseReservationAsync(
        WorkflowTenantShutdownReservation reservation)
    {
        Exception? shutdownException = null;

        try
        {
            await WorkflowTenantShutdownCoordinator.ShutdownTenantAsync(
                          reservation.Tenant)
                      .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            shutdownException = exception;
        }

        // The lock is taken only after the shutdown finishes, so it is not held while a tenant
        // shuts down.
        await _semaphoreSlim.WaitAsync().ConfigureAwait(false);

        try
        {
            _shutdownCoordinator.ReleaseShutdownReservation(
                reservation,
                shutdownException);

            _shutdownCoordinator.PruneCompletedShutdowns(
                GetRegistryLifecycleTenantsForShutdown());
        }
        finally
        {
            _semaphoreSlim.Release();
        }

        if (shutdownException is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(
                  shutdownException)
                  .Throw();
        }
    }

    private void EnsureTenantMutationAllowed()
    {
        switch (_lifecycleState)
        {
            // Of the named states, only Started allows tenants to be added or removed.
            case TenantRegistryLifecycleState.Starting:
                throw new InvalidOperationException(
                    "Workflow tenants cannot be changed while the tenant registry is starting.");
            case TenantRegistryLifecycleState.Stopping:
                throw new InvalidOperationException(
                    "Workflow tenants cannot be changed while the tenant registry is stopping.");
            case TenantRegistryLifecycleState.Stopped:
                throw new InvalidOperationException(
                    "Workflow tenants cannot be changed while the tenant registry is stopped.");
            case TenantRegistryLifecycleState.Started:
                return;
            default:
                return;
        }
    }

    private IWorkflowTenant[] GetRegistryLifecycleTenantsForShutdown()
    {
        // A tenant held by several snapshots is listed once, because Distinct compares by
        // reference.
        return _obsoleteSnapshots.Keys
                                 .SelectMany(snapshot => snapshot.Tenants)
                                 .Concat(Volatile
                                         .Read(ref _currentSnapshot)
                                         .Tenants)
                                 .Where(tenant => tenant.LifecycleOwnership ==
                                                  WorkflowTenantLifecycleOwnership
                                                      .Registry)
                                 .Distinct<IWorkflowTenant>(ReferenceEqualityComparer.Instance)
                                 .ToArray();
    }

    /// <summary>
    /// Takes the lock itself because StopAsync released it before running the shutdowns.
    /// </summary>
    private async Task MarkAsStoppedAsync()
    {
        await _semaphoreSlim.WaitAsync().ConfigureAwait(false);

        try
        {
            _lifecycleState = TenantRegistry.TenantRegistryLifecycleState.Stopped;
            _stopTask       = null;
        }
        finally
        {
            _semaphoreSlim.Release();
        }
    }

    private enum TenantRegistryLifecycleState
    {
        Starting,
        Started,
        Stopping,
        Stopped
    }

    /// <summary>
    /// Throws InvalidTenantIdException, with the text "null" standing in for a null id.
    /// </summary>
    public static void EnsureTenantIdCorrect(
        string? tenantId,
        bool    allowSingleTenantId = true)
    {
        if (ValidateTenantId(
                tenantId,
                allowSingleTenantId))
        {
            return;
        }

        throw new InvalidTenantIdException(tenantId ?? "null");
    }

    /// <summary>
    /// Worked cases: null gives false; "" gives allowSingleTenantId; "t1" gives true; a
    /// 129-character id gives false. Only length is checked, not the characters.
    /// </summary>
    public static bool ValidateTenantId(string? tenantId,
                                        bool    allowSingleTenantId = true)
    {
        if (tenantId is null)
        {
            return false;
        }

        if (tenantId.Length == 0)
        {
            return allowSingleTenantId;
        }

        return tenantId.Length <= MaxTenantIdLength;
    }

    /// <summary>
    /// Validates each tenant's own ids, runtime and data provider, and rejects a runtime that two
    /// tenants share, as judged by the set's default comparer. It then checks ids across all
    /// tenants, so the same id on two tenants fails. A null runtime is rejected by
    /// EnsureTenantCorrect before it could be added to the set.
    /// </summary>
    public static void EnsureTenantsCorrect(IEnumerable<IWorkflowTenant> tenants)
    {
        var tenantIds = new List<string>();

        var runtimes = new HashSet<WorkflowRuntime>();

        foreach (var tenant in tenants)
        {
            EnsureTenantCorrect(tenant,
                                tenant.Ids);

            tenantIds.AddRange(tenant.Ids);

            if (!runtimes.Add(tenant.WorkflowRuntime))
            {
                throw new IncorrectWorkflowTenantConfigurationException(
                    "Workflow runtime cannot be shared by multiple workflow tenants.");
            }
        }

        EnsureTenantIdsCorrect(tenantIds);
    }

    public static void EnsureTenantCorrect(
        IWorkflowTenant                  tenant,
        IReadOnlyCollection<string> tenantIds)
    {
        // An empty id collection is rejected before the runtime and data provider are checked.
        if (tenantIds.Count == 0)
        {
            throw new IncorrectWorkflowTenantConfigurationException(
                "Workflow tenant must have at least one id.");
        }

        if (tenant.WorkflowRuntime is null)
        {
            throw new IncorrectWorkflowTenantConfigurationException(
                "Workflow tenant must have a workflow runtime.");
        }

        if (tenant.DataProvider is null)
        {
            throw new IncorrectWorkflowTenantConfigurationException(
                "Workflow tenant must have a data provider.");
        }

        EnsureTenantIdsCorrect(tenantIds);
    }

    /// <summary>
    /// Ids are compared ordinally, so "A" and "a" are distinct. The duplicate check runs inside the
    /// loop and the reserved-empty check after it: ["a", "b", "a"] fails on the second "a", ["",
    /// ""] fails as a duplicate, [""] passes, and ["a", ""] passes the loop but then fails because
    /// "" appears with another id.
    /// </summary>
    public static void EnsureTenantIdsCorrect(
        IEnumerable<string> tenantIds)
    {
        var ids                  = new HashSet<string>(StringComparer.Ordinal);
        var hasEmptyTenantId     = false;
        var totalTenantIdsCount  = 0;

        foreach (var tenantId in tenantIds)
        {
            EnsureTenantIdCorrect(
                tenantId,
                allowSingleTenantId: true);

            totalTenantIdsCount++;

            if (tenantId == string.Empty)
            {
                hasEmptyTenantId = true;
            }

            if (!ids.Add(tenantId))
            {
                throw new DuplicateWorkflowTenantIdException(tenantId);
            }
        }

        if (totalTenantIdsCount > 1 && hasEmptyTenantId)
        {
            throw new IncorrectWorkflowTenantConfigurationException(
                "Workflow tenant id '' is reserved for single-tenant mode and cannot be used together with other tenant ids.");
        }
    }
}
