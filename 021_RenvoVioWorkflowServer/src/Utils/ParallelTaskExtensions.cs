namespace RenvoVio.WorkflowServer.Utils;
/// <summary>
/// Provides helper methods for parallel task processing utilities.
/// </summary>
/// <remarks>This class contains methods designed to facilitate the execution of tasks in parallel, with
/// configurable control over concurrency and cancellation. These helpers are intended for internal use and support
/// scenarios where multiple asynchronous operations can be performed simultaneously.</remarks>
internal static class ParallelTaskExtensions
{
    /// <summary>
    /// Asynchronously executes the specified action on each element of the IEnumerable in parallel, optionally limiting the degree of parallelism and supporting cancellation.
    /// </summary>
    /// <typeparam name="T">The type of the elements in the source sequence.</typeparam>
    /// <param name="source">The sequence of elements to process. Cannot be null.</param>
    /// <param name="action">The asynchronous action to perform on each element. The action is executed in parallel for each item in the sequence. Cannot be null.</param>
    /// <param name="cancellationToken">A cancellation token that can be used to cancel the operation. The default value is CancellationToken.None.</param>
    /// <param name="maxDegreeOfParallelism">The maximum number of actions that can be executed in parallel. If null, all actions are started at once.</param>
    /// <returns>A task that represents the asynchronous parallel operation. The task completes when the action has executed on every element in the sequence.</returns>
    internal static Task ParallelForEachAsync<T>(
        this IEnumerable<T> source,
        Func<T, Task> action,
        CancellationToken cancellationToken = default,
        int? maxDegreeOfParallelism = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(action);
        // Each item is wrapped in a factory so no action starts until ParallelAsync enumerates the
        // sequence; the source is read lazily, once, inside that call.
        return ParallelAsync(source.Select(item => new Func<Task>(() => action(item))), cancellationToken, maxDegreeOfParallelism);
    }

    /// <summary>
    /// Executes a collection of asynchronous task factories in parallel, optionally limiting the maximum degree of parallelism and supporting cancellation.
    /// </summary>
    /// <remarks>If no maximum degree of parallelism is specified, all tasks are started concurrently. If the
    /// operation is canceled via the cancellation token, remaining tasks will not be started and the returned task will
    /// be canceled. Exceptions thrown by any task will propagate to the returned task.</remarks>
    /// <param name="taskFactories">An enumerable collection of functions, each of which returns a task to be executed. Each function should
    /// produce an independent asynchronous operation. Cannot be null.</param>
    /// <param name="cancellationToken">A cancellation token that can be used to request cancellation of the parallel operation.</param>
    /// <param name="maxDegreeOfParallelism">The maximum number of tasks that can run concurrently. If null, all tasks are started immediately and may
    /// run in parallel without limit. Must be greater than zero if specified.</param>
    /// <returns>A task that represents the asynchronous operation. The task completes when all tasks produced by the task
    /// factories have completed.</returns>
    /// <exception cref="ArgumentOutOfRangeException">Thrown if maxDegreeOfParallelism is specified and is less than or equal to zero.</exception>
    internal static async Task ParallelAsync(
        this IEnumerable<Func<Task>> taskFactories,
        CancellationToken cancellationToken = default,
        int? maxDegreeOfParallelism = null)
    {
        ArgumentNullException.ThrowIfNull(taskFactories);
        // The pattern matches only a non-null value of zero or less, so null passes through to the
        // unlimited branch below.
        if (maxDegreeOfParallelism is <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxDegreeOfParallelism));
        }
        if (maxDegreeOfParallelism == null)
        {
            // Every factory is invoked while WhenAll enumerates the sequence, so all tasks start
            // at once. The token is checked only before each start; tasks already started keep
            // running, and a cancellation midway leaves those tasks unobserved by this method.
            await Task.WhenAll(taskFactories.Select(factory =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                return factory();
            })).ConfigureAwait(false);
            return;
        }
        // The semaphore is disposed when this method returns, which is only after WhenAll has
        // finished, so no Release runs against a disposed instance. With a limit of 3 and 10
        // items, 3 factories run and the other 7 wait.
        using var semaphore = new SemaphoreSlim(maxDegreeOfParallelism.Value);
        await Task.WhenAll(taskFactories.Select(async factory =>
        {
            // All wrappers are created up front and queue here; cancellation makes the waiting
            // wrappers throw before their factory is called, so those items never start.
            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await factory().ConfigureAwait(false);
            }
            finally
            {
                // Release sits in finally so a throwing factory still frees its slot; otherwise
                // later items could wait forever.
                semaphore.Release();
            }
        })).ConfigureAwait(false);
    }
}
