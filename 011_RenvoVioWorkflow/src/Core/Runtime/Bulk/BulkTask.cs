/*
 * Runs a wrapped async action at most once and records its lifecycle as an immutable result
 * record. A read lock gives a fast path for tasks that were already claimed. A write lock then
 * claims the start. Later callers get the current snapshot, which may still be Started, and they
 * don't wait for completion.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Core.Runtime.Bulk;

internal sealed class BulkTask<TId, TResult>
{
    public BulkTask(TId id, Func<Task<TResult>> action)
    {
        Id = id;
        _action = action;
    }

    public TId Id { get; }

    public async Task<BulkTaskResult<TResult>> RunAsync()
    {
        _lock.EnterReadLock();
        try
        {
            if (_result.State != BulkTaskState.Created)
            {
                return _result;
            }
        }
        finally
        {
            _lock.ExitReadLock();
        }

        _lock.EnterWriteLock();
        try
        {
            // A second check is needed because another caller may have claimed the task between
            // releasing the read lock and taking the write lock.
            if (_result.State != BulkTaskState.Created)
            {
                return _result;
            }

            _result = new(State: BulkTaskState.Started, StartedAt: DateTimeOffset.Now);
        }
        finally
        {
            _lock.ExitWriteLock();
        }

        // The action runs outside the lock because ReaderWriterLockSlim is thread-affine and
        // cannot be held across an await.
        try
        {
            var result = await _action().ConfigureAwait(false);
            _result = new(
                State: BulkTaskState.Completed,
                Result: result,
                StartedAt: _result.StartedAt,
                FinalizedAt: DateTimeOffset.Now);
        }
        catch (Exception exception)
        {
            // Exceptions are captured in the result and never rethrown to the caller.
            _result = new(
                State: BulkTaskState.Failed,
                StartedAt: _result.StartedAt,
                FinalizedAt: DateTimeOffset.Now,
                Exception: exception);
        }

        return _result;
    }

    private readonly ReaderWriterLockSlim _lock = new();
    private readonly Func<Task<TResult>> _action;
    /// <summary>
    /// This is volatile so that lock-free readers see the latest record that was swapped in.
    /// </summary>
    private volatile BulkTaskResult<TResult> _result = new(State: BulkTaskState.Created);
}
