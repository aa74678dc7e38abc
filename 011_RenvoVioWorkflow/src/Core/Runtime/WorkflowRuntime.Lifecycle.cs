using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.License;
using RenvoVio.Workflow.Core.Runtime.Shutdown;
using RenvoVio.Workflow.Core.Utils;

namespace RenvoVio.Workflow.Core.Runtime
{
    public sealed partial class WorkflowRuntime
    {
        /// <summary>
        /// Serialises StartAsync, ColdStartAsync and ShutdownAsync, so one lifecycle change runs at
        /// a time.
        /// </summary>
        private readonly SemaphoreSlim _lifecycleLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The timer manager bound by Init, and the shutdown manager its timer was registered
        /// with; a manager is bound again only when either was replaced.
        /// </summary>
        private ITimerManager _initializedTimerManager;
        private IShutdownManager _timerManagerShutdownManager;

        /// <summary>
        /// True between a successful start and the end of the shutdown; read from the shutdown
        /// manager, so it is false while the runtime is shutting down.
        /// </summary>
        public bool IsRunning => ShutdownManager?.State == ShutdownManagerState.Running;

        /// <summary>
        /// True when the last start was ColdStartAsync: the runtime serves API calls and restores
        /// its processes, but executes no timers and restores no other runtime. Meaningful only
        /// while IsRunning.
        /// </summary>
        public bool IsCold { get; private set; }

        /// <summary>
        /// Starts the runtime: compiles the global code actions, lets the service runner restore
        /// the processes left unfinished and start the timers, calls OnRuntimeStartAsync of every
        /// plugin and raises OnRuntimeStartAsync. With ignoreNotCompiledGlobalActions a global
        /// code action that does not compile is reported through GlobalCodeActionsCompiled and
        /// left out; otherwise the start fails with CodeActionsCompilationException.
        /// </summary>
        public Task StartAsync(bool ignoreNotCompiledGlobalActions = false)
        {
            return StartInternalAsync(false, ignoreNotCompiledGlobalActions);
        }

        /// <summary>
        /// Starts the runtime without timers: processes are restored and API calls served, but
        /// due timers are not executed and, in multi-server mode, other runtimes are not restored
        /// by this one.
        /// </summary>
        public Task ColdStartAsync(bool ignoreNotCompiledGlobalActions = false)
        {
            return StartInternalAsync(true, ignoreNotCompiledGlobalActions);
        }

        /// <summary>
        /// Waits up to timeout milliseconds for the API calls in flight, then as long again for
        /// the timers and other background processes to stop, writes the final runtime status and
        /// raises OnRuntimeShutdownAsync. -1 waits with no limit. A runtime that is not running is
        /// left as it is.
        /// </summary>
        public async Task ShutdownAsync(int timeout)
        {
            if (timeout < Timeout.Infinite)
                throw new ArgumentOutOfRangeException(nameof(timeout), timeout, "The timeout must be -1 (no limit) or a number of milliseconds.");

            await _lifecycleLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (ShutdownManager == null || ShutdownManager.State != ShutdownManagerState.Running)
                {
                    LogInfoIfLoggerExists("Shutdown requested, but the runtime is not running.", RuntimeLogParameters());
                    return;
                }

                LogInfoIfLoggerExists("Runtime is shutting down.", RuntimeLogParameters());

                Licensing.ThreadsCountChanged -= OnLicenseThreadsCountChanged;

                await ShutdownManager.ShutdownAsync(TimeSpan.FromMilliseconds(timeout)).ConfigureAwait(false);

                // Raised once the runtime has stopped, so handlers see IsRunning false and no timer
                // of the runtime fires any more.
                await OnRuntimeShutdownAsync.InvokeSerialAsync(this, EventArgs.Empty, CancellationToken.None).ConfigureAwait(false);

                LogInfoIfLoggerExists("Runtime was shut down.", RuntimeLogParameters());
            }
            finally
            {
                _lifecycleLock.Release();
            }
        }

        private async Task StartInternalAsync(bool isColdStart, bool ignoreNotCompiledGlobalActions)
        {
            await _lifecycleLock.WaitAsync().ConfigureAwait(false);
            try
            {
                CheckCanStart();

                LogInfoIfLoggerExists(isColdStart ? "Runtime cold start." : "Runtime start.", RuntimeLogParameters());

                IsCold = isColdStart;

                // Init registers the manager's timer with the shutdown manager, which accepts
                // registrations only while stopped, so it is bound before the shutdown manager
                // starts.
                InitTimerManager();

                await CompileGlobalCodeActionsAsync(ignoreNotCompiledGlobalActions).ConfigureAwait(false);

                RefreshLicenseSemaphore(Licensing.MaxNumberOfThreads);
                Licensing.ThreadsCountChanged -= OnLicenseThreadsCountChanged;
                Licensing.ThreadsCountChanged += OnLicenseThreadsCountChanged;

                // Started before the runner: restoring executes processes through the runtime API,
                // which refuses calls while the runtime is not running.
                ShutdownManager.Start();

                try
                {
                    if (WorkflowServiceRunner != null)
                    {
                        await WorkflowServiceRunner.StartAsync(TimerManager).ConfigureAwait(false);
                    }
                    else if (TimerManager != null && !IsCold)
                    {
                        await TimerManager.StartAsync().ConfigureAwait(false);
                    }

                    foreach (var plugin in Plugins)
                    {
                        await plugin.OnRuntimeStartAsync(this).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    LogExceptionIfLoggerExists(ex, "Runtime start failed. The runtime is stopped.", RuntimeLogParameters());
                    await StopAfterFailedStartAsync().ConfigureAwait(false);
                    throw;
                }

                await OnRuntimeStartAsync.InvokeSerialAsync(this, new RuntimeStartEventArgs(isColdStart), CancellationToken.None).ConfigureAwait(false);

                LogInfoIfLoggerExists(isColdStart ? "Runtime was cold started." : "Runtime was started.", RuntimeLogParameters());
            }
            finally
            {
                _lifecycleLock.Release();
            }
        }

        /// <summary>
        /// The runtime needs its persistence provider (which also creates the shutdown manager)
        /// and builder, and its runner and timer manager must agree on the server mode.
        /// </summary>
        private void CheckCanStart()
        {
            if (PersistenceProvider == null || ShutdownManager == null)
                throw new InvalidOperationException($"The persistence provider is not set. Call {nameof(WithPersistenceProvider)} before starting the runtime.");

            if (Builder == null)
                throw new InvalidOperationException($"The builder is not set. Call {nameof(WithBuilder)} before starting the runtime.");

            if (ShutdownManager.State != ShutdownManagerState.Stopped)
                throw new InvalidOperationException(ShutdownManager.State == ShutdownManagerState.Running
                    ? "The runtime is already running."
                    : "The runtime cannot be started while it is shutting down.");

            if (WorkflowServiceRunner != null && TimerManager != null &&
                WorkflowServiceRunner.IsSupportsMultiServer != TimerManager.IsSupportsMultiServer)
                throw new InvalidOperationException(WorkflowServiceRunner.IsSupportsMultiServer
                    ? "A multi-server runtime needs a timer manager that supports multi-server mode."
                    : "A single-server runtime cannot use a multi-server timer manager.");
        }

        private void InitTimerManager()
        {
            var timerManager = TimerManager;
            if (timerManager == null)
                return;

            if (ReferenceEquals(timerManager, _initializedTimerManager) &&
                ReferenceEquals(ShutdownManager, _timerManagerShutdownManager))
                return;

            timerManager.Init(this);
            _initializedTimerManager = timerManager;
            _timerManagerShutdownManager = ShutdownManager;
        }

        /// <summary>
        /// Stops what the failed start began, so the runtime can be started again; a failure here
        /// is logged and does not hide the start failure.
        /// </summary>
        private async Task StopAfterFailedStartAsync()
        {
            Licensing.ThreadsCountChanged -= OnLicenseThreadsCountChanged;

            try
            {
                await ShutdownManager.ShutdownAsync(TimeSpan.Zero).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogExceptionIfLoggerExists(ex, "Unable to stop the runtime after a failed start.", RuntimeLogParameters());
            }
        }

        private Dictionary<string, string> RuntimeLogParameters()
        {
            return new Dictionary<string, string> { { WorkflowLoggingKeys.RuntimeId, Id } };
        }
    }
}
