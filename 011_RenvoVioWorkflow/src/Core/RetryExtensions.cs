/*
 * Retries an asynchronous operation by calling a task factory again after each failed attempt,
 * with generic and non-generic overloads. After a fault, the continuation waits and then recurses
 * with one fewer retry and, when progressive, twice the delay. With retries 3 and delay 1 s, the
 * waits are 1, 2 and 4 s across up to four attempts. Only a Faulted task is retried, and only
 * while the optional filter agrees. The default-checker overloads use a filter that searches the
 * exception chain for a retryable persistence query error.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Fault;

namespace RenvoVio.Workflow.Core
{
    public static class RetryExtensions
    {
        /// <summary>
        /// Walks the InnerException chain recursively, because the retry code passes the task's
        /// AggregateException rather than the original error. An AggregateException's
        /// InnerException is only its first inner exception.
        /// </summary>
        private static bool IsRetryAllowed(Exception exception)
        {
            if (exception is PersistenceProviderQueryException ppqex &&ppqex.IsRetryAllowed)
            {
                return true;
            }

            if (exception.InnerException == null)
            {
                return false;
            }

            return IsRetryAllowed(exception.InnerException);
        }

        public static async Task<T> RetryAsync<T>(
            this Func<Task<T>> taskFactory,
            int retries,
            TimeSpan delay,
            CancellationToken cancellationToken = default(CancellationToken),
            Func<Exception, bool> isRetryAllowed = null,
            bool progressiveDelay = true)
        {
            // ContinueWith with an async lambda yields a task of a task. The first await gets the
            // inner task, and the second awaits its result or exception. A final failure surfaces
            // as the AggregateException from the faulted attempt.
            return await (await taskFactory().ContinueWith(async t =>
            {
                // Checked before the attempt is inspected, so a cancelled token discards even a
                // successful result.
                cancellationToken.ThrowIfCancellationRequested();
                if (t.Status == TaskStatus.Faulted)
                {
                    if (retries <= 0)
                    {
                        throw t.Exception ??
                              new Exception("Retry task failed with unknown exception. Maximum number of attempts reached.");
                    }

                    // The filter receives the failed attempt's AggregateException; returning false
                    // stops retrying at once.
                    if (isRetryAllowed != null && !isRetryAllowed(t.Exception))
                    {
                        throw t.Exception ??
                              new Exception("Retry task failed with unknown exception. Exception filter returned false.");
                    }

                    await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                    var newdelay = progressiveDelay ? TimeSpan.FromTicks(delay.Ticks * 2) : delay;
                    
                    var result = await taskFactory.RetryAsync(retries - 1, newdelay, cancellationToken, isRetryAllowed, progressiveDelay)
                        .ConfigureAwait(false);
                    return result;
                }

                // Reached for both RanToCompletion and Canceled; for a cancelled attempt, reading
                // Result throws instead of retrying.
                return t.Result;
            }).ConfigureAwait(false)).ConfigureAwait(false);
        }
        
        public static Task<T> RetryWithDefaultRetryAllowedChecker<T>(
            this Func<Task<T>> taskFactory,
            int retries,
            TimeSpan delay,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            return taskFactory.RetryAsync(retries, delay, cancellationToken, IsRetryAllowed);

        }

        public static async Task RetryAsync(
            this Func<Task> taskFactory,
            int retries,
            TimeSpan delay,
            CancellationToken cancellationToken = default,
            Func<Exception, bool> isRetryAllowed = null,
            bool progressiveDelay = true)
        {
            await (await taskFactory().ContinueWith(async t =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (t.Status == TaskStatus.Faulted)
                {
                    if (retries <= 0)
                    {
                        throw t.Exception ??
                              new Exception("Retry task failed with unknown exception. Maximum number of attempts reached.");
                    }

                    if (isRetryAllowed != null && !isRetryAllowed(t.Exception))
                    {
                        throw t.Exception ??
                              new Exception("Retry task failed with unknown exception. Exception filter returned false.");
                    }

                    await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                    var newdelay = progressiveDelay ? TimeSpan.FromTicks(delay.Ticks * 2) : delay;
                    
                    await taskFactory.RetryAsync(retries - 1, newdelay, cancellationToken, isRetryAllowed, progressiveDelay)
                        .ConfigureAwait(false);
                }
                else
                {
                    // Awaiting the completed attempt rethrows if it was cancelled, rather than
                    // retrying it.
                    await t.ConfigureAwait(false);
                }
            }).ConfigureAwait(false)).ConfigureAwait(false);
        }

        public static Task RetryWithDefaultRetryAllowedChecker(
            this Func<Task> taskFactory,
            int retries,
            TimeSpan delay,
            CancellationToken cancellationToken = default)
        {
            return taskFactory.RetryAsync(retries, delay, cancellationToken, IsRetryAllowed);
        }
    }
}
