/*
 * Runs multi-server timer processing on a WorkflowTimer whose delay before the next tick comes
 * from MultiServerTimerUtils.GetIntervalAsync, using the TimerInterval setting. Init must run
 * first, because StartAsync and StopAsync dereference the timer it creates. On each tick
 * OnTimerAsync loads the settings. OnTimerInternalAsync then pulls due timers from the persistence
 * provider in batches, runs them grouped by root process in parallel, and shrinks later batches so
 * the work ends before the protection part of the interval. Consecutive tick failures are counted
 * in a field that resets after any successful tick.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime.Settings;

namespace RenvoVio.Workflow.Core.Runtime.Timers
{
    internal class MultiServerTimeManager : TimerManagerBase
    {
        private readonly IMultiServerSettingsSource _settingsSource;
        private WorkflowTimer? _timer;
        /// <summary>
        /// Number of ticks in a row that ended in an exception. It is compared with
        /// TimerMaxSequentialFailCount and reset to zero after a tick completes without throwing.
        /// </summary>
        private int _sequentialFailCounter;

        public MultiServerTimeManager(IMultiServerSettingsSource settingsSource)
        {
            _settingsSource = settingsSource;
        }

        public override bool IsSupportsMultiServer => true;

        public override void Init(WorkflowRuntime runtime)
        {
            // _runtime is stored before the timer is built because the delay provider and both
            // tick callbacks read it later.
            _runtime = runtime;

            var options = new WorkflowTimerCreationOptions
            {
                TimerCategory = TimerCategory.Timer,
                TickExecutionCallback = OnTimerAsync,
                NextTickDelayProvider = async cancellationToken =>
                    await MultiServerTimerUtils.GetIntervalAsync(TimerCategory.Timer,
                            _runtime,
                            _settingsSource,
                            x => x.TimerInterval,
                            cancellationToken)
                        .ConfigureAwait(false)
            };

            _timer = new WorkflowTimer(_runtime.Id, _runtime, options);

            _runtime.ShutdownManager.RegisterBackgroundProcess(_timer);
        }

        public override async Task StartAsync()
        {
            _runtime.LogInfoIfLoggerExists("Starting MultiServerTimeManager", new Dictionary<string, string>
            {
                { WorkflowLoggingKeys.RuntimeId, _runtime.Id }
            });

            // Passes invokeTickOnStart false, where SingleServerTimerManager passes true.
            await _timer!.RestartAsync(invokeTickOnStart: false).ConfigureAwait(false);
        }

        public override async Task StopAsync()
        {
            _runtime.LogInfoIfLoggerExists("Stopping MultiServerTimeManager", new Dictionary<string, string>
            {
                { WorkflowLoggingKeys.RuntimeId, _runtime.Id }
            });

            await _timer!.StopAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Wraps each tick so exceptions are counted. A failure returns true unless settings were
        /// loaded and the consecutive count exceeds TimerMaxSequentialFailCount; then the exception
        /// is rethrown to the timer. For example, with a limit of 3, the fourth failure in a row
        /// rethrows. If GetSettingsAsync itself throws, settings stay null and the tick never
        /// rethrows.
        /// </summary>
        private async Task<bool> OnTimerAsync(CancellationToken cancellationToken)
        {
            MultiServerSettings? settings = null;

            try
            {
                settings = await _settingsSource.GetSettingsAsync().ConfigureAwait(false);

                var result = await OnTimerInternalAsync(settings, cancellationToken).ConfigureAwait(false);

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
        /// Processes due timers batch by batch until no timers come back, the batch size falls to
        /// zero or below, the token is cancelled, or the time since begin passes TimerInterval × (1
        /// − ProtectionIntervalInPercents). Returns false only on cancellation.
        /// </summary>
        private async Task<bool> OnTimerInternalAsync(MultiServerSettings settings, CancellationToken cancellationToken)
        {
            _runtime.LogDebugIfLoggerExists($"{nameof(MultiServerTimeManager)} timer event handler started", new Dictionary<string, string>
            {
                { WorkflowLoggingKeys.RuntimeId, _runtime.Id }
            });

            var batchNumber = 0;

            DateTime begin = _runtime.RuntimeDateTimeNow;

            // Starts at the configured size; later iterations may lower it based on the measured
            // time per timer.
            int batchSize = settings.ExecuteTimersBatchSize;

            while (true)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    _runtime.LogDebugIfLoggerExists("MultiServerTimerManager timer event handler finished. Timer cancelled.", new Dictionary<string, string>
                    {
                        { WorkflowLoggingKeys.RuntimeId, _runtime.Id }
                    });

                    return false;
                }

                DateTime batchBegin = _runtime.RuntimeDateTimeNow;

                var realBatchSize = 0;

                List<RenvoVio.Workflow.Core.Model.WorkflowTimer>? timers = null;

                // A batch size of zero or less skips the query, so timers stays null and the
                // handler ends with true below.
                if (batchSize > 0)
                {
                    timers = await _runtime.PersistenceProvider.GetTopTimersToExecuteAsync(batchSize).ConfigureAwait(false);
                    realBatchSize = timers.Count;
                }

                if (realBatchSize == 0 || timers == null)
                {
                    _runtime.LogDebugIfLoggerExists($"{nameof(MultiServerTimeManager)} timer event handler finished", new Dictionary<string, string>
                    {
                        { WorkflowLoggingKeys.RuntimeId, _runtime.Id }
                    });

                    return true;
                }

                // Counts only non-empty batches, so batchNumber is 1 during the first batch that
                // did work.
                batchNumber++;

                //To guarantee sequential running of actions within the same process
                var timersGrouped = timers.GroupBy(x => x.RootProcessId);

                var tp = new WorkflowTimerProcessor(_runtime, cancellationToken);

                // Each root-process group becomes one action, so parallelism runs across groups
                // rather than across individual timers.
                var actions = timersGrouped.Select(x => tp.GetTimerProcessorAsyncAction(x)).ToList();

                // For example, 8 processors with a multiplier of 2 give a degree of parallelism of
                // 16.
                int degreeOfParallelism = Environment.ProcessorCount * settings.MaxDegreeOfParallelismMultiplier;

                try
                {
                    //to execute Actions (actionPack) in parallel
                    await actions.ParallelAsync(cancellationToken, degreeOfParallelism).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    _runtime.LogDebugIfLoggerExists("MultiServerTimerManager timer event handler finished. Timer cancelled.", new Dictionary<string, string>
                    {
                        { WorkflowLoggingKeys.RuntimeId, _runtime.Id }
                    });

                    return false;
                }

                DateTime batchEnd = _runtime.RuntimeDateTimeNow;
                double batchTime = (batchEnd - batchBegin).TotalMilliseconds;
                // realBatchSize is positive here, so this is the mean time per timer: 100 timers
                // in 2000 ms give 20 ms each.
                double avgCompletionTime = batchTime / realBatchSize;

                // Reported only for the first batch, when that batch alone ran past the whole
                // TimerInterval since begin.
                if (_runtime.RuntimeDateTimeNow >= begin + TimeSpan.FromMilliseconds(settings.TimerInterval) && batchNumber == 1)
                {
                    _runtime.LogErrorIfLoggerExists("Incorrect timer setup. Try increase timer interval or decrease timer batch size.", new Dictionary<string, string>
                    {
                        { WorkflowLoggingKeys.RuntimeId, _runtime.Id },
                        { WorkflowLoggingKeys.AverageTimerExecutionTime, avgCompletionTime.ToString(CultureInfo.InvariantCulture) },
                        { WorkflowLoggingKeys.BatchSize, settings.ExecuteTimersBatchSize.ToString(CultureInfo.InvariantCulture) },
                        { WorkflowLoggingKeys.RealBatchSize, realBatchSize.ToString(CultureInfo.InvariantCulture) },
                        { WorkflowLoggingKeys.BatchTime, batchTime.ToString(CultureInfo.InvariantCulture) }
                    });
                }

                // With TimerInterval 10000 and ProtectionIntervalInPercents 0.2 the cutoff is
                // begin + 8000 ms; at or past it no further batch is pulled.
                if (_runtime.RuntimeDateTimeNow >= begin + TimeSpan.FromMilliseconds(settings.TimerInterval * (1 - settings.ProtectionIntervalInPercents)))
                {
                    _runtime.LogDebugIfLoggerExists($"{nameof(MultiServerTimeManager)} timer event handler finished", new Dictionary<string, string>
                    {
                        { WorkflowLoggingKeys.RuntimeId, _runtime.Id }
                    });

                    return true;
                }

                //We reduce the batch / so that the maximum execution time of the batch does not exceed the remaining time during protection interval (1 - settings.ProtectionInterval)
                var computedBatchSize = (int)((begin + TimeSpan.FromMilliseconds(settings.TimerInterval * (1 - settings.ProtectionIntervalInPercents)) - _runtime.RuntimeDateTimeNow).TotalMilliseconds / avgCompletionTime);
                // Continuing the example, 6000 ms left at 20 ms per timer gives 300, and batchSize
                // becomes the smaller of that and ExecuteTimersBatchSize. A result of zero or less
                // ends the loop on the next pass.
                batchSize = Math.Min(settings.ExecuteTimersBatchSize, computedBatchSize);
            }
        }
    }
}
