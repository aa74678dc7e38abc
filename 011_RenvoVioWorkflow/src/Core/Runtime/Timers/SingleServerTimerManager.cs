/*
 * Runs single-server timer processing on a WorkflowTimer that ticks at a fixed TimerPeriod, which
 * is re-read from the settings source before each delay. Init must run before StartAsync or
 * StopAsync, because both dereference the timer it creates. Each tick loads the settings and then
 * drains due timers from the persistence provider in batches of TimerBatchSize. It runs them
 * grouped by root process in parallel until a batch comes back empty. A tick halts if the
 * persistence provider reports an active multi-server runtime.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using RenvoVio.Workflow.Core.Runtime.Settings;

namespace RenvoVio.Workflow.Core.Runtime.Timers
{
    internal sealed class SingleServerTimerManager : TimerManagerBase
    {
        private readonly ISingleServerSettingsSource _settingsSource;
        private WorkflowTimer? _timer;
        /// <summary>
        /// Consecutive failed ticks; reset after any tick that completes without throwing.
        /// </summary>
        private int _sequentialFailCounter;

        /// <summary>
        /// Wraps fixed settings in an InMemorySingleServerSettingsSource so both constructors end
        /// up with a settings source.
        /// </summary>
        public SingleServerTimerManager(SingleServerSettings settings) : this(new InMemorySingleServerSettingsSource(settings))
        {
        }

        public SingleServerTimerManager(ISingleServerSettingsSource settingsSource)
        {
            _settingsSource = settingsSource;
        }

        public override bool IsSupportsMultiServer => false;

        public override void Init(WorkflowRuntime runtime)
        {
            _runtime = runtime;

            var options = new WorkflowTimerCreationOptions
            {
                TimerCategory = TimerCategory.Timer,
                TickExecutionCallback = ProcessTimersAsync,
                NextTickDelayProvider = async _ =>
                {
                    // The cancellation token is ignored; TimerPeriod is taken as milliseconds, so
                    // 1000 gives a one-second delay.
                    SingleServerSettings settings = await _settingsSource.GetSettingsAsync().ConfigureAwait(false);
                    return TimeSpan.FromMilliseconds(settings.TimerPeriod);
                }
            };

            _timer = new WorkflowTimer(_runtime.Id, _runtime, options);

            _runtime.ShutdownManager.RegisterBackgroundProcess(_timer);
        }

        public override async Task StartAsync()
        {
            _runtime.LogInfoIfLoggerExists($"Starting {nameof(SingleServerTimerManager)}", new Dictionary<string, string>
            {
                { WorkflowLoggingKeys.RuntimeId, _runtime.Id }
            });

            // Passes invokeTickOnStart true, where the multi-server manager passes false.
            await _timer!.RestartAsync(invokeTickOnStart: true).ConfigureAwait(false);
        }

        public override async Task StopAsync()
        {
            _runtime.LogInfoIfLoggerExists($"Stopping {nameof(SingleServerTimerManager)}", new Dictionary<string, string>
            {
                { WorkflowLoggingKeys.RuntimeId, _runtime.Id }
            });

            await _timer!.StopAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Uses the same failure policy as the multi-server manager. It returns true after a
        /// failure and rethrows once loaded settings show more consecutive failures than
        /// TimerMaxSequentialFailCount. It never rethrows when loading the settings itself failed.
        /// </summary>
        private async Task<bool> ProcessTimersAsync(CancellationToken cancellationToken)
        {
            SingleServerSettings? settings = null;

            try
            {
                settings = await _settingsSource.GetSettingsAsync().ConfigureAwait(false);

                var result = await ProcessTimersInternalAsync(settings, cancellationToken).ConfigureAwait(false);

                _sequentialFailCounter = 0;

                return result;
            }
            catch (Exception ex)
            {
                _sequentialFailCounter++;

                bool mustStop = settings != null && settings.TimerMaxSequentialFailCount < _sequentialFailCounter;

                _runtime.LogExceptionIfLoggerExists(ex, $"Exception during the execution of Timer. {(mustStop ? "Timer will be stopped." : "Timer will be restarted.")}", new Dictionary<string, string>
                {
                    { WorkflowLoggingKeys.RuntimeId, _runtime.Id },
                    { WorkflowLoggingKeys.TimerCategory, TimerCategory.Timer.ToString() }
                });

                if (mustStop)
                {
                    throw;
                }

                return true;
            }
        }

        /// <summary>
        /// Unlike the multi-server loop, this one has no time budget and does not resize batches;
        /// it keeps pulling full batches while timers remain. It returns false on cancellation or
        /// when a multi-server runtime is found, and true when no timers are left.
        /// </summary>
        private async Task<bool> ProcessTimersInternalAsync(SingleServerSettings settings, CancellationToken cancellationToken)
        {
            _runtime.LogDebugIfLoggerExists($"{nameof(SingleServerTimerManager)} timer event handler started", new Dictionary<string, string>
            {
                { WorkflowLoggingKeys.RuntimeId, _runtime.Id }
            });

            while (true)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    _runtime.LogDebugIfLoggerExists($"{nameof(SingleServerTimerManager)} timer event handler finished. Timer cancelled.", new Dictionary<string, string>
                    {
                        { WorkflowLoggingKeys.RuntimeId, _runtime.Id }
                    });

                    return false;
                }

                // Checked before every batch, so a multi-server runtime that appears mid-drain
                // stops this loop at the next iteration.
                bool multiServerRuntimesExist = await _runtime.PersistenceProvider.MultiServerRuntimesExistAsync().ConfigureAwait(false);

                if (multiServerRuntimesExist)
                {
                    _runtime.LogErrorIfLoggerExists($"The active multi-server runtime is existing. Timer stopped.", new Dictionary<string, string>());
                    _runtime.LogDebugIfLoggerExists($"{nameof(SingleServerTimerManager)} timer event handler finished. Timer stopped.", new Dictionary<string, string>
                    {
                        { WorkflowLoggingKeys.RuntimeId, _runtime.Id }
                    });
                    return false;
                }
                
                var timers = await _runtime.PersistenceProvider.GetTopTimersToExecuteAsync(settings.TimerBatchSize).ConfigureAwait(false);

                if (timers.Count <= 0)
                {
                    _runtime.LogDebugIfLoggerExists($"{nameof(SingleServerTimerManager)} timer event handler finished", new Dictionary<string, string>
                    {
                        { WorkflowLoggingKeys.RuntimeId, _runtime.Id }
                    });

                    return true;
                }

                //To guarantee sequential running of actions within the same process
                var timersGrouped = timers.GroupBy(x => x.RootProcessId);

                var tp = new WorkflowTimerProcessor(_runtime, cancellationToken);

                // One action per root-process group; for example, 50 timers spread over 10 root
                // processes give 10 actions.
                var actions = timersGrouped.Select(x => tp.GetTimerProcessorAsyncAction(x)).ToList();

                // For example, 4 processors with a multiplier of 2 give 8, which is passed to
                // ParallelAsync.
                int degreeOfParallelism = Environment.ProcessorCount * settings.MaxDegreeOfParallelismMultiplier;

                try
                {
                    //to execute Actions (actionPack) in parallel
                    await actions.ParallelAsync(cancellationToken, degreeOfParallelism).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    _runtime.LogDebugIfLoggerExists($"{nameof(SingleServerTimerManager)} timer event handler finished. Timer cancelled.", new Dictionary<string, string>
                    {
                        { WorkflowLoggingKeys.RuntimeId, _runtime.Id }
                    });

                    return false;
                }
            }
        }
    }
}
