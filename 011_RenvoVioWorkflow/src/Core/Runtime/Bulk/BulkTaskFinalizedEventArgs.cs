/*
 * Carries a snapshot of every task's result together with the id of the task that just finalized.
 * Each count is recomputed on every access by scanning the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvoVio.Workflow.Core.Runtime.Bulk;

public class BulkTaskFinalizedEventArgs<TId, TResult> : EventArgs
{
    public BulkTaskFinalizedEventArgs(Dictionary<TId, BulkTaskResult<TResult>> results, TId lastFinalizedTaskId)
    {
        Results = results;
        LastFinalizedTaskId = lastFinalizedTaskId;
    }

    public Dictionary<TId, BulkTaskResult<TResult>> Results { get; }

    public TId LastFinalizedTaskId { get; }

    /// <summary>
    /// Throws KeyNotFoundException if the id is not in Results.
    /// </summary>
    public BulkTaskResult<TResult> LastFinalizedTaskResult => Results[LastFinalizedTaskId];

    public int Count => Results.Count;

    public int NotRanCount => Results.Count(pair => pair.Value.State is BulkTaskState.Created);

    public int CompletedCount => Results.Count(pair => pair.Value.State is BulkTaskState.Completed);

    public int FailedCount => Results.Count(pair => pair.Value.State is BulkTaskState.Failed);

    /// <summary>
    /// Started tasks appear in neither NotRanCount nor FinalizedCount.
    /// </summary>
    public int FinalizedCount => Results.Count(pair => pair.Value.State is
            BulkTaskState.Completed
            or BulkTaskState.Failed);

    /// <summary>
    /// For example, 3 finalized out of 4 gives 0.75. An empty Results throws DivideByZeroException.
    /// </summary>
    public decimal Progress => (decimal)FinalizedCount / Count;
}
