/*
 * Computes how long a timer should wait before its next tick by asking the persistence provider
 * for the next timer date of a category. The provider call is retried at two levels. RetryAsync
 * repeats it on PersistenceProviderQueryException using the runtime's query retry settings. The
 * outer loop repeats that whole call up to ObtainTimerValueAttemptCount times, waiting
 * ObtainTimerValueInterval between attempts. Cancellation yields null rather than an exception,
 * while running out of attempts throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime.Settings;

namespace RenvoVio.Workflow.Core.Runtime.Timers
{
    internal static class MultiServerTimerUtils
    {
        /// <summary>
        /// timerIntervalGetter picks which integer setting is passed to GetNextTimerDateAsync, so
        /// the caller chooses the interval that is sent.
        /// </summary>
        public static async Task<TimeSpan?> GetIntervalAsync(
            TimerCategory timerCategory,
            WorkflowRuntime runtime,
            IMultiServerSettingsSource settingsSource,
            Func<MultiServerSettings, int> timerIntervalGetter,
            CancellationToken cancellationToken)
        {
            // Settings are read once per call, so changes to the attempt count or the attempt
            // interval apply only to later calls.
            MultiServerSettings settings = await settingsSource.GetSettingsAsync().ConfigureAwait(false);

            var attempt = 0;
            DateTime? nextTime = null;

            // If ObtainTimerValueAttemptCount is zero or less, the loop is skipped and the method
            // throws below.
            while (attempt < settings.ObtainTimerValueAttemptCount)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    LogTimerCancellationDetails(timerCategory, runtime);
                    return null;
                }

                try
                {
                    async Task<DateTime?> Func()
                    {
                        return await runtime.PersistenceProvider.GetNextTimerDateAsync(
                            timerCategory,
                            timerIntervalGetter.Invoke(settings)).ConfigureAwait(false);
                    }

                    nextTime = await RetryExtensions.RetryAsync<DateTime?>(
                        Func,
                        runtime.Settings.PersistenceProviderQueryRetries,
                        runtime.Settings.PersistenceProviderQueryRetryDelay,
                        cancellationToken,
                        exception => exception is PersistenceProviderQueryException,
                        true).ConfigureAwait(false);

                    // A null date counts as a failed attempt and is retried after the delay, the
                    // same as an exception.
                    if (nextTime != null)
                    {
                        break;
                    }
                }
                catch (OperationCanceledException)
                {
                    LogTimerCancellationDetails(timerCategory, runtime);
                    return null;
                }
                catch (Exception e)
                {
                    // attempt is zero-based in this message.
                    runtime.LogInfoIfLoggerExists($"Unable to obtain next timer time. Attempt={attempt}", new Dictionary<string, string>
                    {
                        { WorkflowLoggingKeys.RuntimeId, runtime.Id },
                        { WorkflowLoggingKeys.TimerCategory, timerCategory.ToString() },
                        { WorkflowLoggingKeys.ExceptionMessage, e.Message },
                        { WorkflowLoggingKeys.ExceptionStackTrace, e.StackTrace }
                    });
                }

                attempt += 1;

                try
                {
                    // The delay also runs after the last failed attempt, before the loop condition
                    // ends the loop.
                    await Task.Delay(settings.ObtainTimerValueInterval, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    LogTimerCancellationDetails(timerCategory, runtime);
                    return null;
                }
            }

            if (nextTime == null)
            {
                runtime.LogErrorIfLoggerExists("Unable to obtain next timer time.", new Dictionary<string, string>
                {
                    { WorkflowLoggingKeys.RuntimeId, runtime.Id },
                    { WorkflowLoggingKeys.TimerCategory, timerCategory.ToString() }
                });

                throw new Exception($"Failed to obtain next time for {timerCategory} timer");
            }

            // Clamped to at least 1 ms: a next time 500 ms in the past gives 1, and one 2500.7 ms
            // ahead gives 2500, since the cast truncates.
            var interval = (int)Math.Max((nextTime.Value - runtime.RuntimeDateTimeNow).TotalMilliseconds, 1);

            runtime.LogDebugIfLoggerExists("The next timer time has been determined.", new Dictionary<string, string>
            {
                { WorkflowLoggingKeys.RuntimeId, runtime.Id },
                { WorkflowLoggingKeys.TimerCategory, timerCategory.ToString() },
                { WorkflowLoggingKeys.NextTimerTime, nextTime.Value.ToString("yyyy-MM-dd HH:mm:ss.ffff", CultureInfo.InvariantCulture) },
                { WorkflowLoggingKeys.Interval, interval.ToString(CultureInfo.InvariantCulture) }
            });

            return TimeSpan.FromMilliseconds(interval);
        }

        private static void LogTimerCancellationDetails(TimerCategory timerCategory, WorkflowRuntime runtime)
        {
            runtime.LogDebugIfLoggerExists($"{timerCategory} interval calculation was cancelled.", new Dictionary<string, string>
            {
                { WorkflowLoggingKeys.RuntimeId, runtime.Id },
                { WorkflowLoggingKeys.TimerCategory, timerCategory.ToString() }
            });
        }
    }
}
