using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Execution
{
    /// <summary>
    /// Waits until a process leaves the Running status and takes it over by setting Running
    /// again, which the persistence allows to only one caller. A subprocess uses it to wait for
    /// its parent to become Idled or Finalized before merging into it. Dispose it to stop
    /// listening to the status changes of the runtime.
    /// </summary>
    internal sealed class ProcessStatusWait : IDisposable
    {
        /// <summary>
        /// Status changes made by another server raise no event here, so the status is also
        /// polled at this interval.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

        private readonly WorkflowRuntime _runtimeOwner;
        private readonly Guid _processId;
        private readonly Guid _waitingProcessId;
        private readonly TaskCompletionSource<bool> _locked = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly SemaphoreSlim _lockAttempt = new SemaphoreSlim(1, 1);
        private int _disposed;

        /// <param name="processId">The process to wait for and lock.</param>
        /// <param name="waitingProcessId">The process that waits; only written to the logs.</param>
        public ProcessStatusWait(WorkflowRuntime runtimeOwner, Guid processId, Guid waitingProcessId)
        {
            _runtimeOwner = runtimeOwner;
            _processId = processId;
            _waitingProcessId = waitingProcessId;

            _runtimeOwner.OnProcessStatusChangedAsync += OnProcessStatusChangedAsync;
        }

        /// <summary>
        /// Locks the process at once if it is not running, or else waits until it goes to Idled
        /// or Finalized and locks it then. Returns true once the process is locked (its status is
        /// Running and belongs to the caller), false when the timeout ran out first.
        /// </summary>
        public async Task<bool> LockOrStartWaiting(TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;

            while (true)
            {
                if (await TryLockAsync().ConfigureAwait(false))
                {
                    return true;
                }

                var rest = deadline - DateTime.UtcNow;
                if (rest <= TimeSpan.Zero)
                {
                    break;
                }

                var delay = rest < PollInterval ? rest : PollInterval;
                var completed = await Task.WhenAny(_locked.Task, Task.Delay(delay)).ConfigureAwait(false);

                if (completed == _locked.Task)
                {
                    return true;
                }
            }

            _runtimeOwner.LogDebugIfLoggerExists("The wait for the process status ran out of time.", new Dictionary<string, string>
            {
                { WorkflowLoggingKeys.RuntimeId, _runtimeOwner.Id },
                { "ProcessId", _processId.ToString("D") },
                { "WaitingProcessId", _waitingProcessId.ToString("D") },
                { "Timeout", timeout.ToString() }
            });

            return _locked.Task.IsCompleted;
        }

        private async Task OnProcessStatusChangedAsync(object sender, ProcessStatusChangedEventArgs args, CancellationToken token)
        {
            if (args.ProcessId != _processId || _locked.Task.IsCompleted)
            {
                return;
            }

            if (args.NewStatus != ProcessStatus.Idled && args.NewStatus != ProcessStatus.Finalized)
            {
                return;
            }

            await TryLockAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// One attempt at a time, so the event handler and the poll never both take the lock.
        /// </summary>
        private async Task<bool> TryLockAsync()
        {
            if (_locked.Task.IsCompleted)
            {
                return true;
            }

            if (Volatile.Read(ref _disposed) == 1)
            {
                return false;
            }

            await _lockAttempt.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_locked.Task.IsCompleted)
                {
                    return true;
                }

                await _runtimeOwner.PersistenceProvider.SetProcessStatusAsync(_processId, ProcessStatus.Running).ConfigureAwait(false);
                _locked.TrySetResult(true);
                return true;
            }
            catch (ImpossibleToSetStatusException)
            {
                return false;
            }
            catch (ProcessNotFoundException)
            {
                // A deleted process can never be locked; the caller finds out by checking that
                // the process exists.
                return false;
            }
            finally
            {
                _lockAttempt.Release();
            }
        }

        public void Dispose()
        {
            if (Interlocked.CompareExchange(ref _disposed, 1, 0) == 0)
            {
                _runtimeOwner.OnProcessStatusChangedAsync -= OnProcessStatusChangedAsync;
            }
        }
    }
}
