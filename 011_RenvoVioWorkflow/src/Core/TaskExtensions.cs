/*
 * Helpers for awaiting tasks with a deadline or cancellation token, and for running delegates or
 * per-item async bodies with limited concurrency. The WaitAsync overloads race the task against a
 * TaskCompletionSource that the token cancels, so the wait can end early while the work itself
 * keeps running. The parallel helpers split the input with Partitioner into a fixed number of
 * partitions and drain each partition one item at a time. They combine the partition tasks with
 * Task.WhenAll, so any failure or cancellation surfaces from the returned task.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Core
{
    internal static class TaskExtensions
    {
        public static async Task<T> WaitAsync<T>(this Task<T> task, TimeSpan timeout)
        {
            // The source cancels itself once timeout elapses, and the using disposes it when the
            // wait finishes, so its timer does not outlive the call.
            using var cts = new CancellationTokenSource(timeout);
            return await task.WaitAsync(cts.Token).ConfigureAwait(false);
        }

        public static async Task<T> WaitAsync<T>(this Task<T> task, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<T>();
            // Cancelling the token marks tcs as cancelled, which then wins the WhenAny race; the
            // using unregisters the callback once the wait is over.
            using (cancellationToken.Register(() => tcs.TrySetCanceled()))
            {
                // WhenAny does not throw for a faulted or cancelled task, so the task's own
                // exception only surfaces through the await below.
                var completedTask = await Task.WhenAny(task, tcs.Task).ConfigureAwait(false);
                if (completedTask == task)
                {
                    return await task.ConfigureAwait(false);
                }

                // Only the wait is abandoned here; the original task is not cancelled and may
                // still run to completion.
                throw new OperationCanceledException(cancellationToken);
            }
        }

        public static async Task WaitAsync(this Task task, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<bool>();
            using (cancellationToken.Register(() => tcs.TrySetCanceled()))
            {
                var completedTask = await Task.WhenAny(task, tcs.Task).ConfigureAwait(false);
                if (completedTask == task)
                {
                    await task.ConfigureAwait(false);
                    return;
                }

                throw new OperationCanceledException(cancellationToken);
            }
        }

        /// <summary>
        /// Races the task against a delay of timeout milliseconds. With 500 and a task that needs
        /// two seconds, the delay wins, source is cancelled and false is returned while the task
        /// keeps running. A task that finishes first is awaited so its exception propagates, then
        /// true is returned.
        /// </summary>
        public static async Task<bool> WithTimeout(this Task task, int timeout, CancellationTokenSource? source = null)
        {
            var completedTask = await Task.WhenAny(task, Task.Delay(timeout)).ConfigureAwait(false);

            if (completedTask != task)
            {
                source?.Cancel();
                return false;
            }

            await task.ConfigureAwait(false);
            return true;
        }

        public static Task ParallelForEachAsync<T>(this IEnumerable<T> source, Func<T, Task> funcBody,
            CancellationToken cancellationToken = default, int? maxDegreeOfParallelism = null)
        {
            // With no limit given there is one partition per processor, for example 8 on an 8-core
            // machine, which caps how many bodies run at once.
            var degreeOfParallelism = maxDegreeOfParallelism ?? Environment.ProcessorCount;
            return Task.WhenAll(
                Partitioner.Create(source).GetPartitions(degreeOfParallelism).AsParallel()
                    .Select(async partition =>
                    {
                        // Items in one partition are awaited one after another, and partitions
                        // pull items from the shared source. Cancellation is checked before each
                        // item and faults only this partition's task.
                        using (partition)
                            while (partition.MoveNext())
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                await funcBody(partition.Current).ConfigureAwait(false);
                            }
                    }));
        }

        public static Task ParallelAsync(this IEnumerable<Func<Task>> taskFactories,
            CancellationToken cancellationToken = default,
            int? maxDegreeOfParallelism = null)
        {
            var degreeOfParallelism = maxDegreeOfParallelism ?? Environment.ProcessorCount;
            return Task.WhenAll(Partitioner.Create(taskFactories).GetPartitions(degreeOfParallelism)
                .AsParallel()
                .Select(async partition =>
                {
                    using (partition)
                    {
                        while (partition.MoveNext())
                        {
                            // Null factories are skipped without checking cancellation.
                            if (partition.Current != null)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                await partition.Current().ConfigureAwait(false);
                            }
                        }
                    }
                }));
        }

        public static Task ParallelAsync(this IEnumerable<Action> actions,
            CancellationToken cancellationToken = default,
            int? maxDegreeOfParallelism = null)
        {
            var degreeOfParallelism = maxDegreeOfParallelism ?? Environment.ProcessorCount;
            return Task.WhenAll(from partition in Partitioner.Create(actions).GetPartitions(degreeOfParallelism)
                .AsParallel()
                select Task.Run(() =>
                {
                    using (partition)
                    {
                        while (partition.MoveNext())
                        {
                            if (partition.Current != null)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                partition.Current();
                            }
                        }
                    }
                }));
        }
    }
}
