/*
 * An immutable record of a bulk task's state, outcome and timestamps. Empty is a shared instance
 * in the Created state.
 */
using System;

namespace RenvoVio.Workflow.Core.Runtime.Bulk;

public record BulkTaskResult<TResult>(
    BulkTaskState State,
    TResult? Result = default,
    Exception? Exception = null,
    DateTimeOffset? StartedAt = null,
    DateTimeOffset? FinalizedAt = null)
{
    public static BulkTaskResult<TResult> Empty { get; } = new(State: BulkTaskState.Created);

    /// <summary>
    /// This is null unless both timestamps are set, so it stays null while a task is Created or
    /// Started.
    /// </summary>
    public TimeSpan? Duration => FinalizedAt - StartedAt;
}
