using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Core.Runtime.Bulk;

/// <summary>
/// One BulkTask per id, run with limited parallelism. After each task finalizes, the handler gets a
/// snapshot of every result so far; once cancellation is requested, tasks that have not started stay
/// Created and are returned as such.
/// </summary>
internal sealed class BulkAggregateTask<TId, TResult>
{
    /// <summary>
    /// A repeated id gets one task only, made by the first occurrence.
    /// </summary>
    public BulkAggregateTask(IEnumerable<TId> ids, Func<TId, Func<Task<TResult>>> actionFactory,
        EventHandler<BulkTaskFinalizedEventArgs<TId, TResult>>? taskFinalizedHandler = null, CancellationToken cancellationToken = default)
    {
        if (ids == null)
            throw new ArgumentNullException(nameof(ids));
        if (actionFactory == null)
            throw new ArgumentNullException(nameof(actionFactory));

        foreach (var id in ids)
        {
            if (_results.ContainsKey(id))
                continue;

            _tasks.Add(new BulkTask<TId, TResult>(id, actionFactory(id)));
            _results.Add(id, BulkTaskResult<TResult>.Empty);
        }

        _taskFinalizedHandler = taskFinalizedHandler;
        _cancellationToken = cancellationToken;
    }

    /// <summary>
    /// Starts the tasks in id order, at most maxDegreeOfParallelism at a time; zero or less means no
    /// limit. Returns the result of every id. A task runs once only, so a second call returns the
    /// stored results.
    /// </summary>
    public async Task<Dictionary<TId, BulkTaskResult<TResult>>> RunAsync(int maxDegreeOfParallelism)
    {
        var options = new ParallelOptions
        {
            MaxDegreeOfParallelism = maxDegreeOfParallelism > 0 ? maxDegreeOfParallelism : -1
        };

        // The token is checked per task instead of being given to ForEachAsync, so a cancellation
        // leaves the rest Created rather than throwing away the results gathered so far.
        await Parallel.ForEachAsync(_tasks, options, async (task, _) =>
        {
            if (_cancellationToken.IsCancellationRequested)
                return;

            var result = await task.RunAsync().ConfigureAwait(false);

            Dictionary<TId, BulkTaskResult<TResult>> snapshot;
            lock (_results)
            {
                _results[task.Id] = result;
                snapshot = _taskFinalizedHandler == null ? null : new Dictionary<TId, BulkTaskResult<TResult>>(_results);
            }

            if (snapshot != null)
                _taskFinalizedHandler(this, new BulkTaskFinalizedEventArgs<TId, TResult>(snapshot, task.Id));
        }).ConfigureAwait(false);

        lock (_results)
        {
            return _results.ToDictionary(pair => pair.Key, pair => pair.Value);
        }
    }

    private readonly List<BulkTask<TId, TResult>> _tasks = new();
    private readonly Dictionary<TId, BulkTaskResult<TResult>> _results = new();
    private readonly EventHandler<BulkTaskFinalizedEventArgs<TId, TResult>>? _taskFinalizedHandler;
    private readonly CancellationToken _cancellationToken;
}
