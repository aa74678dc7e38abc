/*
 * Moves the runtime between Stopped, Running and ShuttingDown through an int changed with
 * Interlocked, and counts in-flight API operations so shutdown can wait for them. Callers bracket
 * each operation with TryBeginOperation and EndOperation. Start turns Stopped into Running, and
 * ShutdownAsync turns Running into ShuttingDown, waits for active operations, then asks each
 * registered background process to stop, each wait bounded by the same timeout. It then writes the
 * runtime's status to persistence, Dead if both waits finished and Terminated otherwise, and goes
 * back to Stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Executor;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;

namespace RenvoVio.Workflow.Core.Runtime.Shutdown
{
    internal sealed class ShutdownManager : IShutdownManager
    {
        private readonly Dictionary<string, string> _logParams;
        private readonly string _runtimeId;
        private readonly IWorkflowRuntimeLogger? _logger;
        private readonly IPersistenceProvider? _persistence;

        /// <summary>
        /// Holds a ShutdownManagerState as an int so Interlocked.CompareExchange can switch it
        /// atomically; State reads it through Volatile.
        /// </summary>
        private int _stateValue;
        /// <summary>
        /// Number of operations between a successful TryBeginOperation and their EndOperation;
        /// shutdown polls it until it reaches zero.
        /// </summary>
        private int _activeOperations;

        public ShutdownManagerState State => (ShutdownManagerState) Volatile.Read(ref _stateValue);

        /// <summary>
        /// Added to only while Stopped; each shutdown calls StopAsync on every entry.
        /// </summary>
        private readonly List<IBackgroundProcess> _backgroundProcesses = [];

        public ShutdownManager(string runtimeId, IWorkflowRuntimeLogger logger, IPersistenceProvider persistenceProvider)
        {
            _runtimeId = runtimeId ?? throw new ArgumentNullException(nameof(runtimeId));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _persistence = persistenceProvider ?? throw new ArgumentNullException(nameof(persistenceProvider));

            _logParams = new Dictionary<string, string> { { "RuntimeId", _runtimeId } };
        }

        public void RegisterBackgroundProcess(IBackgroundProcess backgroundProcess)
        {
            // Registration is refused while Running or ShuttingDown, so the set of processes a
            // shutdown stops is fixed once the runtime has started.
            if (State != ShutdownManagerState.Stopped)
            {
                throw new InvalidOperationException("Background processes can only be registered when the runtime is stopped.");
            }

            _backgroundProcesses.Add(backgroundProcess);
        }

        public void Start()
        {
            // Only Stopped becomes Running; calling Start while already Running leaves the state
            // as it is and returns without error.
            var exchange = Interlocked.CompareExchange(ref _stateValue, (int) ShutdownManagerState.Running, (int) ShutdownManagerState.Stopped);

            // CompareExchange returns the prior state, so ShuttingDown here means no swap was
            // made.
            if (exchange == (int) ShutdownManagerState.ShuttingDown)
            {
                throw new InvalidOperationException("Runtime cannot be restarted while it is shutting down.");
            }
        }

        public async Task ShutdownAsync(TimeSpan timeout)
        {
            // Atomically claims the shutdown: only the caller that sees Running as the prior value
            // continues, and a concurrent second call sees ShuttingDown and throws.
            var exchange = Interlocked.CompareExchange(ref _stateValue, (int) ShutdownManagerState.ShuttingDown, (int) ShutdownManagerState.Running);

            if (exchange == (int) ShutdownManagerState.ShuttingDown)
            {
                throw new InvalidOperationException("Runtime is already shutting down.");
            }

            // Shutting down a runtime that was never started or is already stopped is a logged
            // no-op, so two shutdowns in sequence do no harm.
            if (exchange == (int) ShutdownManagerState.Stopped)
            {
                _logger.LogInfoIfLoggerExists("Runtime already stopped.", _logParams);
                return;
            }

            _logger.LogInfoIfLoggerExists("Shutdown initiated.", _logParams);

            // New operations are already refused, since TryBeginOperation needs Running. Each wait
            // gets the full timeout, so with a 30 s timeout the two waits together can take about
            // 60 s before the status is written.
            var activeOperationsCompleted = await WaitForActiveOperationsAsync(timeout).ConfigureAwait(false);

            if (!activeOperationsCompleted)
            {
                var currentActiveOperations = Volatile.Read(ref _activeOperations);
                _logger.LogInfoIfLoggerExists("Timeout waiting for API operations.", new Dictionary<string, string>(_logParams)
                {
                    ["Timeout"] = timeout.ToString(),
                    ["RemainingOperations"] = currentActiveOperations.ToString()
                });
            }

            // Background processes are stopped even when the operation wait timed out.
            var backgroundProcessesStopped = await WaitForBackgroundProcessesAsync(timeout).ConfigureAwait(false);

            if (!backgroundProcessesStopped)
            {
                _logger.LogInfoIfLoggerExists("Timeout waiting for background processes to stop.", _logParams);
            }

            try
            {
                // Dead only when both waits finished in time; for example, operations that drained
                // but a process stop that timed out gives Terminated.
                var status = (activeOperationsCompleted & backgroundProcessesStopped) ? RuntimeStatus.Dead : RuntimeStatus.Terminated;

                // If this read or the update throws anything other than
                // ImpossibleToSetRuntimeStatusException, the exception leaves ShutdownAsync before
                // the state goes back to Stopped.
                var runtimeRecord = await _persistence!.GetWorkflowRuntimeModelAsync(_runtimeId).ConfigureAwait(false);

                _logger.LogInfoIfLoggerExists($"The status '{status}' will be set after the shutdown.", new Dictionary<string, string>(_logParams) { ["RuntimeStatus"] = status.ToString() });

                await _persistence.UpdateWorkflowRuntimeStatusAsync(runtimeRecord, status).ConfigureAwait(false);
            }
            catch (ImpossibleToSetRuntimeStatusException e)
            {
                // A conflicting status change is only logged, and the shutdown still finishes.
                _logger.LogExceptionIfLoggerExists(e, "Runtime status was changed during the shutdown.", _logParams);
            }

            // Going back to Stopped lets Start run again and allows background processes to be
            // registered.
            Interlocked.Exchange(ref _stateValue, (int) ShutdownManagerState.Stopped);

            _logger.LogInfoIfLoggerExists("Shutdown completed.", _logParams);
        }

        public bool TryBeginOperation()
        {
            // Refuses without touching the counter when not Running.
            if (State != ShutdownManagerState.Running)
            {
                return false;
            }

            // Incrementing before the second check means a shutdown that has already started
            // waiting will see this operation. If the state changed between the checks, the
            // increment is undone so the wait is not held up by an operation that never ran.
            Interlocked.Increment(ref _activeOperations);

            if (State != ShutdownManagerState.Running)
            {
                Interlocked.Decrement(ref _activeOperations);
                return false;
            }

            return true;
        }

        public void EndOperation()
        {
            var newValue = Interlocked.Decrement(ref _activeOperations);

            // A decrement below zero is undone before throwing, so an unmatched EndOperation
            // cannot leave the counter negative for the shutdown wait.
            if (newValue < 0)
            {
                Interlocked.Increment(ref _activeOperations);
                throw new InvalidOperationException($"{nameof(EndOperation)} was called more times than {nameof(TryBeginOperation)}.");
            }
        }

        private async Task<bool> WaitForActiveOperationsAsync(TimeSpan timeout)
        {
            var initialActiveOperations = Volatile.Read(ref _activeOperations);

            // With nothing in flight, returns at once without creating a timer source.
            if (initialActiveOperations == 0)
            {
                _logger.LogInfoIfLoggerExists("No active operations.", _logParams);
                return true;
            }

            _logger.LogInfoIfLoggerExists($"Waiting for {initialActiveOperations} active operations.", _logParams);

            // The source cancels itself when the timeout elapses; disposing it after the wait
            // releases its timer.
            using var cts = new CancellationTokenSource(timeout);

            return await WaitForActiveOperationsAsync(cts.Token).ConfigureAwait(false);
        }

        private async Task<bool> WaitForActiveOperationsAsync(CancellationToken token)
        {
            // Polls rather than being signalled: with a 250 ms timeout the count is checked at
            // about 0, 100 and 200 ms, then the delay is cancelled and false is returned.
            while (Volatile.Read(ref _activeOperations) > 0)
            {
                try
                {
                    await Task.Delay(100, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
            }

            return true;
        }

        private async Task<bool> WaitForBackgroundProcessesAsync(TimeSpan timeout)
        {
            // ToArray calls StopAsync on every process at once, so they stop concurrently and one
            // timeout covers all of them.
            var stopTasks = _backgroundProcesses.Select(s => s.StopAsync()).ToArray();

            if (stopTasks.Length == 0)
            {
                _logger.LogInfoIfLoggerExists("No background processes to stop.", _logParams);
                return true;
            }

            _logger.LogInfoIfLoggerExists($"Stopping {stopTasks.Length} background processes.", _logParams);

            try
            {
                using var cts = new CancellationTokenSource(timeout);

                // WaitAsync abandons the wait on timeout but does not cancel the stop tasks, which
                // keep running after false is returned. Only OperationCanceledException is caught,
                // so a StopAsync that ends in cancellation also counts as not stopped, and any
                // other fault is rethrown from here.
                await Task.WhenAll(stopTasks).WaitAsync(cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return false;
            }

            return true;
        }
    }
}
