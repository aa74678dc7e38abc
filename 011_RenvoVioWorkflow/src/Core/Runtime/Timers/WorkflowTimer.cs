/*
 * Runs a repeating background loop that waits a delay, raises Ticking, awaits a tick callback and
 * then asks a provider for the next delay. The loop ends when the callback returns false, the
 * provider returns null, cancellation is requested, the object is disposed, or an exception
 * escapes any step other than the event. RestartAsync and StopAsync take a one-slot semaphore, so
 * only one of them swaps the loop's cancellation source and task at a time. RestartAsync stops any
 * running loop before starting a new one. Dispose sets a flag that the loop and both methods
 * check, cancels, waits a bounded time for the loop, then releases its resources.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Core.Runtime.Timers
{
    internal sealed class WorkflowTimer : IBackgroundProcess, IDisposable
    {
        /// <summary>
        /// Serializes StopAsync, RestartAsync and the waiting part of Dispose.
        /// </summary>
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        private readonly Dictionary<string, string> _logParams;
        private readonly string _runtimeId;
        private readonly IWorkflowRuntimeLogger _logger;
        private readonly TimerCategory _timerCategory;
        private readonly TickExecutionCallback _tickExecutionCallback;
        private readonly NextTickDelayProvider _nextTickDelayProvider;
        /// <summary>
        /// Replaced on each restart and set to null by a stop, which is why the code that reads it
        /// uses null-conditional calls.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        private Task? _timerTask;

        /// <summary>
        /// Set to 1 once by Dispose through Interlocked.Exchange; read with Volatile.Read by the
        /// public methods and by the loop before each iteration.
        /// </summary>
        private volatile int _disposed;

        public WorkflowTimer(string runtimeId, IWorkflowRuntimeLogger logger, WorkflowTimerCreationOptions options)
        {
            _runtimeId = runtimeId;
            _logger = logger;
            _nextTickDelayProvider = options.NextTickDelayProvider;
            _timerCategory = options.TimerCategory;
            _tickExecutionCallback = options.TickExecutionCallback;
            // One dictionary is shared by every log call here, tagging each entry with the runtime
            // id.
            _logParams = new Dictionary<string, string>
            {
                ["RuntimeId"] = runtimeId
            };
        }

        /// <summary>
        /// Raised on the loop's task before each tick callback; handler exceptions are logged and
        /// do not stop the loop.
        /// </summary>
        public event EventHandler<TimerInfoEventArgs>? Ticking;

        public void Dispose()
        {
            // Only the first call proceeds; any later call returns at once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

            try
            {
                // Cancelling before taking the lock lets a running loop leave its delay, so a stop
                // or restart that holds the lock can finish and release it.
                _cts?.Cancel();
            }
            catch
            {
                // Suppressed
            }

            try
            {
                // Waits at most 30 seconds for the lock; if it is not acquired, the loop is not
                // awaited, but the source and lock are still disposed below.
                if (_lock.Wait(TimeSpan.FromSeconds(30)))
                {
                    try
                    {
                        // Cancels again because a restart that held the lock may have installed a
                        // new source after the first cancel.
                        _cts?.Cancel();
                    }
                    catch
                    {
                        // Suppressed
                    }

                    try
                    {
                        try
                        {
                            // Waits at most 30 seconds for the loop to end; a timeout or a faulted
                            // task is ignored.
                            _timerTask?.Wait(TimeSpan.FromSeconds(30));
                        }
                        catch
                        {
                            // Suppressed
                        }
                    }
                    finally
                    {
                        try
                        {
                            _lock.Release();
                        }
                        catch
                        {
                            // Suppressed
                        }
                    }
                }
            }
            catch
            {
                // Suppressed
            }

            try
            {
                _cts?.Dispose();
            }
            catch
            {
                // Suppressed
            }

            try
            {
                _lock.Dispose();
            }
            catch
            {
                // Suppressed
            }
        }

        public async Task StopAsync()
        {
            LogStoppingTimer();

            if (Volatile.Read(ref _disposed) != 0)
            {
                throw new ObjectDisposedException(nameof(WorkflowTimer));
            }

            await _lock.WaitAsync().ConfigureAwait(false);

            try
            {
                // Checked again after the wait because Dispose may have run while this call waited
                // for the lock.
                if (Volatile.Read(ref _disposed) != 0)
                {
                    throw new ObjectDisposedException(nameof(WorkflowTimer));
                }

                await StopInternalAsync().ConfigureAwait(false);
                LogTimerStopped();
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// invokeTickOnStart makes the first tick run at once instead of after the initial delay.
        /// </summary>
        public async Task RestartAsync(bool invokeTickOnStart)
        {
            LogRestartingTimer();

            if (Volatile.Read(ref _disposed) != 0)
            {
                throw new ObjectDisposedException(nameof(WorkflowTimer));
            }

            await _lock.WaitAsync().ConfigureAwait(false);

            try
            {
                if (Volatile.Read(ref _disposed) != 0)
                {
                    throw new ObjectDisposedException(nameof(WorkflowTimer));
                }

                await StopInternalAsync().ConfigureAwait(false);

                _cts = new CancellationTokenSource();
                // The first delay is fetched with no cancellation token, so it is not tied to the
                // new source.
                var delay = await _nextTickDelayProvider(CancellationToken.None).ConfigureAwait(false);

                // With no delay the method returns after the stop, leaving no loop running while
                // the new source stays in place.
                if (!delay.HasValue)
                {
                    LogTimerRestartFailed("Next tick delay is not defined.");
                    return;
                }

                // The loop runs on the thread pool; its task is kept so a later stop or Dispose
                // can await it.
                _timerTask = Task.Run(() => TimerTaskAsync(delay.Value, invokeTickOnStart, _cts.Token));
                LogTimerRestarted();
            }
            finally
            {
                _lock.Release();
            }
        }

        private async Task TimerTaskAsync(TimeSpan delay, bool invokeTickOnStart, CancellationToken cancellationToken)
        {
            // Example: with invokeTickOnStart true and a provider delay of 10 seconds, the first
            // tick fires at once, and each later wait uses whatever the provider returns after
            // that tick.
            TimeSpan currentDelay = invokeTickOnStart ? TimeSpan.Zero : delay;

            while (IsTimerActive(cancellationToken))
            {
                try
                {
                    await Task.Delay(currentDelay, cancellationToken).ConfigureAwait(false);

                    try
                    {
                        Ticking?.Invoke(this, new TimerInfoEventArgs
                        {
                            RuntimeId = _runtimeId,
                            TimerCategory = _timerCategory
                        });
                    }
                    catch (Exception e)
                    {
                        LogTimerEventError(e);
                    }

                    // The callback gets the loop's token; returning false ends this loop until the
                    // next restart.
                    bool keepGoing = await _tickExecutionCallback(cancellationToken).ConfigureAwait(false);

                    if (!keepGoing)
                    {
                        LogTimerTaskStopped("Tick execution callback requested to stop the timer.");
                        break;
                    }

                    TimeSpan? nextDelay = await _nextTickDelayProvider(cancellationToken).ConfigureAwait(false);

                    if (!nextDelay.HasValue)
                    {
                        LogTimerTaskStopped("Next tick delay is not defined.");
                        break;
                    }

                    currentDelay = nextDelay.Value;
                }
                catch (OperationCanceledException)
                {
                    LogTimerTaskStopped("Timer task operation was canceled.");
                    break;
                }
                catch (Exception e)
                {
                    // Any other failure in the callback or provider ends the loop after logging;
                    // ticks resume only after RestartAsync.
                    LogTimerError(e);
                    break;
                }
            }
        }

        /// <summary>
        /// Called only while the semaphore is held. It cancels the current source, awaits the loop,
        /// then disposes and clears both so that RestartAsync can install new ones.
        /// </summary>
        private async Task StopInternalAsync()
        {
            _cts?.Cancel();

            if (_timerTask is not null)
            {
                await _timerTask.ConfigureAwait(false);
            }

            _cts?.Dispose();
            _cts = null!;
            _timerTask = null;
        }

        /// <summary>
        /// Checked before each iteration; the token also cuts the delay short, but disposal is
        /// noticed only here.
        /// </summary>
        private bool IsTimerActive(CancellationToken ct)
        {
            if (ct.IsCancellationRequested)
            {
                LogTimerTaskStopped("Cancellation requested.");
                return false;
            }

            if (Volatile.Read(ref _disposed) != 0)
            {
                LogTimerTaskStopped("Timer was disposed.");
                return false;
            }

            return true;
        }

        private void LogTimerTaskStopped(string reason) =>
            _logger.LogDebugIfLoggerExists($"Timer task stopped: {reason}", _logParams);

        private void LogTimerError(Exception e) =>
            _logger.LogExceptionIfLoggerExists(e, "Unhandled exception occurred during timer execution.", _logParams);

        private void LogTimerEventError(Exception e) =>
            _logger.LogExceptionIfLoggerExists(e, "Exception occurred during timer Ticking event execution.", _logParams);

        private void LogStoppingTimer() =>
            _logger.LogDebugIfLoggerExists("Stopping timer.", _logParams);

        private void LogTimerStopped() =>
            _logger.LogDebugIfLoggerExists("Timer stopped.", _logParams);

        private void LogRestartingTimer() =>
            _logger.LogDebugIfLoggerExists("Restarting timer.", _logParams);

        private void LogTimerRestartFailed(string reason) =>
            _logger.LogDebugIfLoggerExists($"Timer restart failed: {reason}", _logParams);

        private void LogTimerRestarted() =>
            _logger.LogDebugIfLoggerExists("Timer restarted.", _logParams);
    }
}
