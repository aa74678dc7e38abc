/*
 * Coordinates one workflow runtime with others that share a persistence store. On start it checks
 * the instance limit, then reads this runtime's stored record. Depending on its status, it creates
 * the record, revives it, restores its own unfinished processes, or waits while another runtime
 * restores it. After that, two WorkflowTimer instances do the steady-state work: the alive timer
 * writes a heartbeat, and the service timer recompiles global code actions when they changed and
 * takes over the running processes of runtimes whose heartbeat went stale. Status and restorer
 * changes in the store can fail with ImpossibleToSetRuntimeStatusException when a concurrent
 * change wins, and callers log that and retry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.License;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime.Settings;
using RenvoVio.Workflow.Core.Runtime.Timers;
using RenvoVio.Workflow.Core.Fault;
using WorkflowTimer = RenvoVio.Workflow.Core.Runtime.Timers.WorkflowTimer;

// ReSharper disable once CheckNamespace
namespace RenvoVio.Workflow.Core.Runtime.ServiceRunners
{
    public sealed class MultiServerServiceRunner : IWorkflowServiceRunner
    {
        /// <summary>
        /// _runtimeOwner supplies the id, persistence provider, clock, logging and timer manager
        /// used throughout, and _settingsSource is queried again at each step, so changed settings
        /// apply on the next read.
        /// </summary>
        private readonly WorkflowRuntime _runtimeOwner;
        private readonly IMultiServerSettingsSource _settingsSource;

        public MultiServerServiceRunner(
            WorkflowRuntime runtimeOwner,
            IMultiServerSettingsSource settingsSource)
        {
            _runtimeOwner = runtimeOwner;
            _settingsSource = settingsSource;

            // The alive timer reads AliveSignalInterval again before every wait, so a changed
            // value applies from the following heartbeat; for example 5000 gives a heartbeat every
            // 5 seconds.
            var aliveTimerOptions = new WorkflowTimerCreationOptions
            {
                TimerCategory = TimerCategory.AliveTimer,
                TickExecutionCallback = SendAliveSignalAsync,
                NextTickDelayProvider = async _ =>
                {
                    var settings = await _settingsSource.GetSettingsAsync().ConfigureAwait(false);
                    var interval = TimeSpan.FromMilliseconds(settings.AliveSignalInterval);
                    return interval;
                }
            };

            // Both timers are only created and registered with the shutdown manager here. Neither
            // runs until InitAsync restarts the alive timer and InitialTimersSetupAsync restarts
            // the service timer.
            _aliveTimer = new WorkflowTimer(_runtimeOwner.Id, _runtimeOwner, aliveTimerOptions);
            _runtimeOwner.ShutdownManager.RegisterBackgroundProcess(_aliveTimer);

            // The service timer's delay comes from MultiServerTimerUtils.GetIntervalAsync, given
            // ServiceTimerInterval as the setting to read and the token of the current wait.
            var serviceTimerOptions = new WorkflowTimerCreationOptions
            {
                TimerCategory = TimerCategory.ServiceTimer,
                TickExecutionCallback = OnServiceTimerAsync,
                NextTickDelayProvider =
                    cancellationToken => MultiServerTimerUtils.GetIntervalAsync(
                        TimerCategory.ServiceTimer, 
                        _runtimeOwner, 
                        _settingsSource,
                        x => x.ServiceTimerInterval,
                        cancellationToken)
            };

            _serviceTimer = new WorkflowTimer(_runtimeOwner.Id, _runtimeOwner, serviceTimerOptions);
            _runtimeOwner.ShutdownManager.RegisterBackgroundProcess(_serviceTimer);
        }

        private readonly WorkflowTimer _aliveTimer;
        private readonly WorkflowTimer _serviceTimer;
        /// <summary>
        /// Counts consecutive failed service ticks. A successful tick resets it to zero, and
        /// OnServiceTimerAsync compares it with ServiceTimerMaxSequentialFailCount.
        /// </summary>
        private int _sequentialFailCounter;
        /// <summary>
        /// Its token is passed to every MultiServerRestorer and to the parallel run of restore
        /// actions in CommonRestoreAsync, separately from the tokens the timers pass to their
        /// callbacks.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public bool IsSupportsMultiServer => true;

        public IMultiServerSettingsSource SettingsSource => _settingsSource;

        /// <summary>
        /// The license check runs first, so a runtime over the instance limit throws before the
        /// status check creates or changes its stored record.
        /// </summary>
        public async Task StartAsync(ITimerManager manager)
        {
            await LicenseCheckAsync().ConfigureAwait(false);
            await StartStatusCheckAsync().ConfigureAwait(false);
        }

        private async Task LicenseCheckAsync()
        {
            var settings = await _settingsSource.GetSettingsAsync().ConfigureAwait(false);
            var maxInstances = settings.MaxNumberOfInstances;

            // A value of -1 disables the limit. Otherwise the stored count plus one for this
            // runtime must not exceed the maximum: with a maximum of 3 and a count of 3, 4 > 3
            // throws LicenseException, while a count of 2 gives 3 and passes.
            if (maxInstances != -1)
            {
                var currentCount = await _runtimeOwner.PersistenceProvider
                    .ActiveMultiServerRuntimesCountAsync(_runtimeOwner.Id)
                    .ConfigureAwait(false);

                if (currentCount + 1 > maxInstances)
                    throw new LicenseException($"Maximum number of runtimes for your license {maxInstances}.");
            }
        }

        /// <summary>
        /// Loops until this runtime's record reaches a state from which InitAsync can run, then
        /// returns. Each pass that ends without returning counts as an attempt and is followed by
        /// StartStatusCheckPauseInterval.
        /// </summary>
        private async Task StartStatusCheckAsync()
        {
            var checkCount = 0;

            while (true)
            {
                _runtimeOwner.LogInfoIfLoggerExists($"Starting {checkCount + 1} attempt of start status check",
                    new Dictionary<string, string>
                    {
                        {"RuntimeId", _runtimeOwner.Id}
                    });

                try
                {
                    var current = await GetCurrentRuntimeStatusAsync().ConfigureAwait(false);

                    var runtime = current;

                    // A null status means no record exists for this id, so one is created as Alive
                    // and started without any restore.
                    switch (runtime?.Status)
                    {
                        case null:
                            runtime = await _runtimeOwner.PersistenceProvider
                                .CreateWorkflowRuntimeAsync(_runtimeOwner.Id, RuntimeStatus.Alive)
                                .ConfigureAwait(false);

                            await InitAsync(runtime).ConfigureAwait(false);
                            return;

                        // OnServiceTimerInternalAsync sets Dead after another runtime has taken
                        // over this id's processes. In that case the record only needs to go back
                        // to Alive, and no self-restore runs.
                        case RuntimeStatus.Dead:
                            _runtimeOwner.LogInfoIfLoggerExists(
                                $"The runtimeOwner is in '{RuntimeStatus.Dead}' status. Starting.",
                                new Dictionary<string, string>
                                {
                                    {"RuntimeId", _runtimeOwner.Id},
                                    {"RuntimeStatus", runtime.Status.ToString()}
                                });

                            runtime = await _runtimeOwner.PersistenceProvider
                                .UpdateWorkflowRuntimeStatusAsync(runtime, RuntimeStatus.Alive)
                                .ConfigureAwait(false);

                            await InitAsync(runtime).ConfigureAwait(false);
                            return;

                        // These statuses mean the record with this id is still marked live or
                        // mid-restore. This runtime therefore sets SelfRestore and restores its
                        // own processes before the service timer starts.
                        case RuntimeStatus.Alive:
                        case RuntimeStatus.SelfRestore:
                        case RuntimeStatus.Terminated:
                            _runtimeOwner.LogInfoIfLoggerExists(
                                $"The runtimeOwner is in '{runtime.Status}' status. Starting self-restore.",
                                new Dictionary<string, string>
                                {
                                    {"RuntimeId", _runtimeOwner.Id},
                                    {"RuntimeStatus", runtime.Status.ToString()}
                                });

                            runtime = await _runtimeOwner.PersistenceProvider
                                .UpdateWorkflowRuntimeStatusAsync(runtime, RuntimeStatus.SelfRestore)
                                .ConfigureAwait(false);

                            await InitAsync(runtime).ConfigureAwait(false);
                            return;

                        // Another runtime is restoring this id. WaitRestoreAsync returns once that
                        // restore ends or this runtime takes over, and the loop then re-reads the
                        // record. Any other status, such as Single, leaves the switch without
                        // action and counts as an attempt.
                        case RuntimeStatus.Restore:
                            await WaitRestoreAsync(runtime).ConfigureAwait(false);
                            break;
                    }
                }
                catch (ImpossibleToSetRuntimeStatusException ex)
                {
                    // A concurrent status change makes the update fail. The failure is only
                    // logged, and the next pass reads whatever status was written.
                    _runtimeOwner.LogExceptionIfLoggerExists(ex,
                        "Runtime status was changed during the startup check",
                        new Dictionary<string, string>
                        {
                            {"RuntimeId", _runtimeOwner.Id}
                        });
                }

                checkCount += 1;
                var settings = await _settingsSource.GetSettingsAsync().ConfigureAwait(false);
                // With StartStatusCheckAttemptCount 3, passes one and two are each followed by a
                // pause, and a third pass that does not return throws without pausing.
                if (checkCount == settings.StartStatusCheckAttemptCount)
                {
                    _runtimeOwner.LogErrorIfLoggerExists("Runtime startup check attempt exceeded",
                        new Dictionary<string, string>
                        {
                            {"RuntimeId", _runtimeOwner.Id}
                        });

                    throw new Exception("Runtime startup check attempt exceeded");
                }

                await Task.Delay(settings.StartStatusCheckPauseInterval).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The alive timer restarts before any restore work, so heartbeats keep going while
        /// processes are restored. GetRuntimeToRestoreAsync skips Alive and SelfRestore records
        /// whose LastAliveSignal is recent.
        /// </summary>
        private async Task InitAsync(WorkflowRuntimeModel runtime)
        {
            await _aliveTimer.RestartAsync(true).ConfigureAwait(false);

            // Only the two statuses that StartStatusCheckAsync passes in are accepted here; any
            // other value throws.
            switch (runtime.Status)
            {
                case RuntimeStatus.Alive:
                    await InitialTimersSetupAsync().ConfigureAwait(false);
                    break;

                case RuntimeStatus.SelfRestore:
                    await SelfRestore(runtime).ConfigureAwait(false);
                    break;
                default:
                    throw new Exception(
                        $"Invalid runtime status for MultiServerServiceRunner.Init: {runtime.Status}");
            }
        }

        /// <summary>
        /// Polls until the restorer finishes (status Dead), the restorer looks dead, or
        /// RestoreWaitAttemptCount polls still see Restore. Any other status found while waiting
        /// throws RuntimeInUnexpectedStateException.
        /// </summary>
        private async Task WaitRestoreAsync(WorkflowRuntimeModel runtime)
        {
            var settings = await _settingsSource.GetSettingsAsync().ConfigureAwait(false);

            if (runtime.RestorerId == null)
                throw new InvalidOperationException(
                    $"RestorerId for a restoring runtime {runtime.RuntimeId} is null");

            _runtimeOwner.LogInfoIfLoggerExists(
                "Waiting for restore by other runtime.",
                new Dictionary<string, string>
                {
                    { "RuntimeId", _runtimeOwner.Id },
                    { "RestorerId", runtime.RestorerId }
                });

            var attempt = 0;
            var current = runtime;

            while (attempt < settings.RestoreWaitAttemptCount)
            {
                if (current.RestorerId == null)
                    throw new InvalidOperationException(
                        $"RestorerId for a restoring runtime {_runtimeOwner.Id} is null");

                var restorer = await _runtimeOwner.PersistenceProvider
                    .GetWorkflowRuntimeModelAsync(current.RestorerId)
                    .ConfigureAwait(false);

                // A restorer counts as dead when it is missing, not Alive, or silent for
                // AliveSignalInterval × NumberOfSkippedIntervalsToSupposeDeath. With 10000 ms and
                // 3, that is 30 seconds since its LastAliveSignal, the same timeout the service
                // timer uses when picking runtimes.
                var restorerIsDead = restorer == null ||
                                     restorer.Status != RuntimeStatus.Alive ||
                                     restorer.LastAliveSignal + TimeSpan.FromMilliseconds(
                                         settings.AliveSignalInterval *
                                         settings.NumberOfSkippedIntervalsToSupposeDeath) <=
                                     _runtimeOwner.RuntimeDateTimeNow;

                if (restorerIsDead)
                {
                    _runtimeOwner.LogDebugIfLoggerExists(
                        $"Restorer runtimeOwner with id {current.RestorerId} {(restorer == null ? "not found" : "not alive")}.",
                        new Dictionary<string, string>
                        {
                            {"RuntimeId", _runtimeOwner.Id},
                            {"RestorerId", current.RestorerId},
                            {"RestorerStatus", restorer?.Status.ToString()}
                        });

                    // This runtime marks its own record SelfRestore and returns, and the next pass
                    // of StartStatusCheckAsync reads that status and runs the self-restore. If the
                    // update loses to a concurrent change, the failure is logged and the next pass
                    // reads whatever status won.
                    try
                    {
                        await _runtimeOwner.PersistenceProvider
                            .UpdateWorkflowRuntimeStatusAsync(current, RuntimeStatus.SelfRestore)
                            .ConfigureAwait(false);
                    }
                    catch (ImpossibleToSetRuntimeStatusException ex)
                    {
                        _runtimeOwner.LogExceptionIfLoggerExists(ex,
                            "Runtime status was changed during the startup check",
                            new Dictionary<string, string>
                            {
                                {"RuntimeId", _runtimeOwner.Id}
                            });
                    }

                    return;
                }

                // Waits RestorePauseInterval before re-reading this runtime's own record, whose
                // status the restorer changes when it finishes.
                await Task.Delay(settings.RestorePauseInterval).ConfigureAwait(false);

                current = await GetCurrentRuntimeStatusAsync().ConfigureAwait(false);
                // A deleted record ends the wait, and StartStatusCheckAsync then sees null and
                // creates a new record. restorer is not null here, because a null restorer already
                // returned above.
                if (current == null)
                {
                    _runtimeOwner.LogDebugIfLoggerExists($"Runtime with id {runtime.RuntimeId} was deleted during wait restore.",
                        new Dictionary<string, string>
                        {
                            {"RuntimeId", _runtimeOwner.Id},
                            {"RestorerId", runtime.RestorerId},
                            {"RestorerStatus", restorer.Status.ToString()}
                        });
                    return;
                }

                switch (current.Status)
                {
                    // The restorer sets Dead when it finishes, so returning lets
                    // StartStatusCheckAsync move the record back to Alive.
                    case RuntimeStatus.Dead:
                        _runtimeOwner.LogInfoIfLoggerExists(
                            "The runtimeOwner was successfully restored",
                            new Dictionary<string, string>
                            {
                                {"RuntimeId", _runtimeOwner.Id},
                                {"RestorerId", current.RestorerId}
                            });

                        return;

                    case RuntimeStatus.Alive:
                    case RuntimeStatus.SelfRestore:
                    case RuntimeStatus.Terminated:
                        _runtimeOwner.LogErrorIfLoggerExists(
                            $"The runtimeOwner is in unexpected status '{current.Status}' during wait restore.",
                            new Dictionary<string, string>
                            {
                                {"RuntimeId", _runtimeOwner.Id},
                                {"NewStatus", current.Status.ToString()}
                            });

                        throw new RuntimeInUnexpectedStateException();

                    // Only polls that still see Restore use up an attempt. With
                    // RestoreWaitAttemptCount 5, five such polls end the loop and throw
                    // RestoreWaitAttemptsExceedException.
                    case RuntimeStatus.Restore:
                        attempt++;
                        break;
                }
            }

            _runtimeOwner.LogErrorIfLoggerExists(
                "Restore wait attempts count exceeded",
                new Dictionary<string, string>
                {
                    { "RuntimeId", _runtimeOwner.Id }
                });

            throw new RestoreWaitAttemptsExceedException();
        }

        /// <summary>
        /// Restores processes under this runtime's own id with the lock from the stored record,
        /// then marks it Alive and starts the timers. If restoring throws, the Alive update and
        /// timer start are skipped.
        /// </summary>
        private async Task SelfRestore(WorkflowRuntimeModel runtime)
        {
            await CommonRestoreAsync(runtime.RuntimeId, true, runtime.Lock).ConfigureAwait(false);

            await _runtimeOwner.PersistenceProvider
                .UpdateWorkflowRuntimeStatusAsync(runtime, RuntimeStatus.Alive)
                .ConfigureAwait(false);

            await InitialTimersSetupAsync().ConfigureAwait(false);
        }

        private async Task InitialTimersSetupAsync()
        {
            // A cold runtime keeps sending heartbeats but starts neither its timer manager nor the
            // service timer, so it never runs the restore loop for other runtimes. When a timer
            // manager exists, it starts before the service timer.
            if (!_runtimeOwner.IsCold)
            {
                var timerManager = _runtimeOwner.TimerManager;
                if (timerManager != null)
                {
                    await timerManager.StartAsync().ConfigureAwait(false);
                }
                await _serviceTimer.RestartAsync(false).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Runs one service tick and swallows its exceptions, returning true, until consecutive
        /// failures exceed ServiceTimerMaxSequentialFailCount. With a maximum of 3, failures one to
        /// three return true and the fourth rethrows.
        /// </summary>
        private async Task<bool> OnServiceTimerAsync(CancellationToken cancellationToken)
        {
            // this timer must not fail because otherwise the restoration system will stop working (if it fails N times).
            MultiServerSettings settings = null;
            try
            {
                await CheckGlobalCodeActionsAsync().ConfigureAwait(false);

                settings = await _settingsSource.GetSettingsAsync().ConfigureAwait(false);
                
                var result = await OnServiceTimerInternalAsync(settings, cancellationToken).ConfigureAwait(false);

                _sequentialFailCounter = 0;
                return result;
            }
            catch (Exception ex)
            {
                _sequentialFailCounter++;

                // Settings load after the code-action check, so if that check or the settings read
                // throws, settings stays null. toDisable is then false, and such failures are
                // never rethrown however many occur.
                var toDisable = settings != null && settings.ServiceTimerMaxSequentialFailCount < _sequentialFailCounter;

                _runtimeOwner.LogExceptionIfLoggerExists(ex,
                    "Exception during the execution of Service Timer. " + (toDisable
                        ? "Timer will be stopped."
                        : "Timer will be restarted."),
                    new Dictionary<string, string>
                    {
                        { "RuntimeId", _runtimeOwner.Id },
                        { "TimerCategory", TimerCategory.ServiceTimer.ToString() }
                    });

                if (toDisable)
                {
                    throw;
                }

                return true;
            }
        }

        /// <summary>
        /// Recompiles global code actions only when the stored last-change timestamp is newer than
        /// this runtime's last compilation time. A change saved elsewhere therefore reaches this
        /// runtime on its next service tick.
        /// </summary>
        private async Task CheckGlobalCodeActionsAsync()
        {
            var lastChange = await _runtimeOwner.PersistenceProvider.LoadGlobalParameterAsync<DateTime>(
                    WorkflowRuntime.CodeActionsParametersTypeName,
                    WorkflowRuntime.CodeActionsLastChangeParameterName)
                .ConfigureAwait(false);

            if (lastChange > _runtimeOwner.LastGlobalActionsCompilationTime)
                await _runtimeOwner.CompileGlobalCodeActionsAsync(true).ConfigureAwait(false);
        }

        /// <summary>
        /// Restores stale runtimes one at a time until none is left, cancellation is requested, or
        /// the tick's time budget runs out. begin stays fixed for the whole tick, while batchBegin
        /// measures a single restore.
        /// </summary>
        private async Task<bool> OnServiceTimerInternalAsync(MultiServerSettings settings, CancellationToken cancellationToken)
        {
            bool timerShouldStarted;

            var begin = _runtimeOwner.RuntimeDateTimeNow;

            while (true)
            {
                // Cancellation is the only path that returns false from this method.
                if (cancellationToken.IsCancellationRequested)
                {
                    _runtimeOwner.LogDebugIfLoggerExists("Service timer was cancelled.",
                        new Dictionary<string, string> { { "RuntimeId", _runtimeOwner.Id } });
                    return false;
                }

                var batchBegin = _runtimeOwner.RuntimeDateTimeNow;

                // The staleness timeout is AliveSignalInterval ×
                // NumberOfSkippedIntervalsToSupposeDeath, matching the check in WaitRestoreAsync.
                var runtimeToRestore = await GetRuntimeToRestoreAsync(
                        TimeSpan.FromMilliseconds(settings.AliveSignalInterval *
                                                  settings.NumberOfSkippedIntervalsToSupposeDeath))
                    .ConfigureAwait(false);

                if (runtimeToRestore == null)
                {
                    _runtimeOwner.LogDebugIfLoggerExists("No runtime for restore. Restart service timer.",
                        new Dictionary<string, string>
                        {
                            { "RuntimeId", _runtimeOwner.Id },
                        });

                    timerShouldStarted = true;
                    break;
                }

                _runtimeOwner.LogDebugIfLoggerExists("Runtime selected for restore",
                    new Dictionary<string, string>
                    {
                        {"RuntimeId", _runtimeOwner.Id},
                        {"RestoredRuntimeId", runtimeToRestore.RuntimeId}
                    });

                // A runtime is claimed in two stored steps: status Restore, then restorer set to
                // this runtime. A failed restorer update (lock changed) goes back to pick again. A
                // failed status change throws ImpossibleToSetRuntimeStatusException, which is
                // logged below, and the loop continues.
                try
                {
                    runtimeToRestore = await _runtimeOwner.PersistenceProvider
                        .UpdateWorkflowRuntimeStatusAsync(runtimeToRestore, RuntimeStatus.Restore)
                        .ConfigureAwait(false);

                    var (success, newRuntime) = await _runtimeOwner.PersistenceProvider
                        .UpdateWorkflowRuntimeRestorerAsync(runtimeToRestore, _runtimeOwner.Id)
                        .ConfigureAwait(false);

                    if (!success)
                    {
                        _runtimeOwner.LogInfoIfLoggerExists(
                            "Failed to set Restorer for the Runtime. The lock was changed.",
                            new Dictionary<string, string>
                            {
                                {"RuntimeId", _runtimeOwner.Id},
                                {"RestoredRuntimeId", runtimeToRestore.RuntimeId}
                            });

                        continue;
                    }

                    runtimeToRestore = newRuntime;

                    // The restore runs with isSelfRestore false and the lock from the updated
                    // record. Only after it completes is the record marked Dead, which ends any
                    // WaitRestoreAsync running for that runtime.
                    await CommonRestoreAsync(runtimeToRestore.RuntimeId, false, runtimeToRestore.Lock)
                        .ConfigureAwait(false);

                    runtimeToRestore = await _runtimeOwner.PersistenceProvider
                        .UpdateWorkflowRuntimeStatusAsync(runtimeToRestore, RuntimeStatus.Dead)
                        .ConfigureAwait(false);

                    _runtimeOwner.LogInfoIfLoggerExists("The Dead status was set for the restored runtime.",
                        new Dictionary<string, string>
                        {
                            {"RuntimeId", _runtimeOwner.Id},
                            {"RestoredRuntimeId", runtimeToRestore.RuntimeId}
                        });

                    var now = _runtimeOwner.RuntimeDateTimeNow;
                    var operationTime = now - batchBegin;

                    // The budget ends before the next tick by the protection share. With
                    // ServiceTimerInterval 60000 and ProtectionIntervalInPercents 0.1, time is
                    // begin plus 54000 ms, and an earlier NextTimerTime on this runtime's record
                    // lowers it further.
                    var time = begin + TimeSpan.FromMilliseconds(
                                  settings.ServiceTimerInterval * (1 - settings.ProtectionIntervalInPercents));

                    var currentRuntime = await _runtimeOwner.PersistenceProvider
                        .GetWorkflowRuntimeModelAsync(_runtimeOwner.Id)
                        .ConfigureAwait(false);

                    if (currentRuntime.NextTimerTime.HasValue)
                    {
                        if (time > currentRuntime.NextTimerTime.Value)
                        {
                            time = currentRuntime.NextTimerTime.Value;
                        }
                    }


                    // Stops when another restore of the same length would end past the budget. If
                    // the budget ends at 54 s after begin, the last restore took 5 s and now is 50
                    // s, then 55 s ≥ 54 s ends the tick.
                    if (_runtimeOwner.RuntimeDateTimeNow + operationTime >= time)
                    {
                        _runtimeOwner.LogDebugIfLoggerExists("Restore interval finished for this runtime.",
                            new Dictionary<string, string>
                            {
                                { "RuntimeId", _runtimeOwner.Id},
                                {"LastRestoreOperationTime", operationTime.TotalMilliseconds.ToString(CultureInfo.InvariantCulture)}
                            });

                        timerShouldStarted = true;
                        break;
                    } 
                }
                catch (ImpossibleToSetRuntimeStatusException ex)
                {
                    _runtimeOwner.LogInfoIfLoggerExists("Failed to change status for the Runtime. The lock was changed.",
                        new Dictionary<string, string>
                        {
                            {"RuntimeId", _runtimeOwner.Id},
                            {"RestoredRuntimeId", runtimeToRestore.RuntimeId},
                            { "Message", ex.Message },
                            { "StackTrace", ex.StackTrace }
                        });
                }
            }

            return timerShouldStarted;
        }

        /// <summary>
        /// Picks one runtime to restore, or returns null. Candidates exclude this runtime and Dead
        /// records. Because &amp;&amp; binds before ||, a record stays when its status is neither
        /// Alive nor SelfRestore, or when its LastAliveSignal is older than aliveTimeout.
        /// </summary>
        private async Task<WorkflowRuntimeModel> GetRuntimeToRestoreAsync(TimeSpan aliveTimeout)
        {
            var runtimes = await _runtimeOwner.PersistenceProvider.GetWorkflowRuntimesAsync().ConfigureAwait(false);

            if (!runtimes.Any())
                return null;

            var now = _runtimeOwner.RuntimeDateTimeNow;

            var expiredRuntimes = runtimes
                .Where(r => 
                    r.RuntimeId != _runtimeOwner.Id && 
                    r.Status != RuntimeStatus.Dead && 
                    (r.Status != RuntimeStatus.Alive && r.Status != RuntimeStatus.SelfRestore ||
                     !(r.LastAliveSignal + aliveTimeout > now)))
                .ToList();

            // Records already under Restore stay candidates only when this runtime is their
            // restorer, or their restorer is missing, not Alive, or stale. This keeps a live
            // restorer's work from being taken over.
            expiredRuntimes = expiredRuntimes
                .Where(r =>
                    r.Status != RuntimeStatus.Restore ||
                    r.RestorerId == _runtimeOwner.Id ||
                    !(runtimes.FirstOrDefault(rr => rr.RuntimeId == r.RestorerId) is WorkflowRuntimeModel restorer) ||
                    restorer.Status != RuntimeStatus.Alive ||
                    restorer.LastAliveSignal + aliveTimeout <= now)
                .ToList();

            if (!expiredRuntimes.Any())
                return null;

            // Priority is a restore this runtime already claimed, then a record with status
            // Single, then the record with the oldest LastAliveSignal. First cannot throw, because
            // the list is not empty here.
            var result = expiredRuntimes.FirstOrDefault(x => x.Status == RuntimeStatus.Restore && x.RestorerId == _runtimeOwner.Id);
            if (result != null)
                return result;

            result = expiredRuntimes.FirstOrDefault(x => x.Status == RuntimeStatus.Single);
            if (result != null)
                return result;

            result = expiredRuntimes.OrderBy(x => x.LastAliveSignal).First();

            return result;
        }

        /// <summary>
        /// Sends the heartbeat through RetryAsync with the runtime's persistence retry count and
        /// delay. An OperationCanceledException is swallowed, and the tick returns false once the
        /// token is cancelled. Other exceptions are logged and rethrown.
        /// </summary>
        private async Task<bool> SendAliveSignalAsync(CancellationToken cancellationToken)
        {
            try
            {
                _runtimeOwner.LogDebugIfLoggerExists("Sending alive signal",
                    new Dictionary<string, string> { { "RuntimeId", _runtimeOwner.Id } });

                Func<Task> sendAliveSignalInternalAsync = async ()
                    => await _runtimeOwner.PersistenceProvider
                        .SendRuntimeLastAliveSignalAsync().ConfigureAwait(false);

                try
                {
                    await sendAliveSignalInternalAsync
                        .RetryAsync(_runtimeOwner.Settings.PersistenceProviderQueryRetries, 
                            _runtimeOwner.Settings.PersistenceProviderQueryRetryDelay, cancellationToken, null, true).ConfigureAwait(false);
                }
                catch (OperationCanceledException) {}

                return !cancellationToken.IsCancellationRequested;
            }
            catch (Exception ex)
            {
                _runtimeOwner.LogExceptionIfLoggerExists(ex, "Exception during the execution of Alive Timer",
                    new Dictionary<string, string>
                    {
                        {"RuntimeId", _runtimeOwner.Id},
                        {"TimerCategory", nameof(TimerCategory.AliveTimer)}
                    });

                throw;
            }
        }

        /// <summary>
        /// Builds one restore action per running process recorded for runtimeId, using
        /// MultiServerRestorer. ParallelAsync then runs them with ProcessorCount ×
        /// MaxDegreeOfParallelismMultiplier as the degree, so 8 processors and a multiplier of 2
        /// give 16.
        /// </summary>
        private async Task CommonRestoreAsync(string runtimeId, bool isSelfRestore, Guid runtimeLock)
        {
            _runtimeOwner.LogDebugIfLoggerExists("Restore started",
                new Dictionary<string, string>
                {
                    {"RuntimeId", _runtimeOwner.Id},
                    {"RestoredRuntimeId", runtimeId},
                    {"IsSelfRestore", isSelfRestore.ToLowerCaseString()}
                });

            var settings = await _settingsSource.GetSettingsAsync().ConfigureAwait(false);

            var restorer = new MultiServerRestorer(_runtimeOwner, _cancellationTokenSource.Token);

            List<Func<Task>> restorerActions = new List<Func<Task>>();

            foreach (var p in await _runtimeOwner.PersistenceProvider.GetRunningProcessesAsync(runtimeId).ConfigureAwait(false))
            {
                restorerActions.Add(restorer.GetRestorerAsyncAction(p, 
                    runtimeId,
                    isSelfRestore,
                    runtimeLock));
            }

            if (restorerActions.Count > 0)
            {
                var degree = Environment.ProcessorCount * settings.MaxDegreeOfParallelismMultiplier;

                await restorerActions.ParallelAsync(_cancellationTokenSource.Token, degree)
                    .ConfigureAwait(false);
            }
            else
                _runtimeOwner.LogDebugIfLoggerExists("There are no running processes to restore.",
                    new Dictionary<string, string>
                    {
                        { "RuntimeId", _runtimeOwner.Id },
                        { "RestoredRuntimeId", runtimeId },
                        { "IsSelfRestore", isSelfRestore.ToLowerCaseString() }
                    });
        }

        /// <summary>
        /// Reads this runtime's own record; callers treat null as no record for this id.
        /// </summary>
        private async Task<WorkflowRuntimeModel> GetCurrentRuntimeStatusAsync() =>
            await _runtimeOwner.PersistenceProvider.GetWorkflowRuntimeModelAsync(_runtimeOwner.Id).ConfigureAwait(false);
    }
}
