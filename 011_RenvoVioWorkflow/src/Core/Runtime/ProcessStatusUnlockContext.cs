using System;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;

namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// Releases a process that was locked with the Running status, once its owner is done with it.
    /// SetProcessStatus records what to do, and DisposeAsync does it; when nothing was recorded,
    /// disposing leaves the status alone, so a lock that was never taken, or a status that
    /// execution has already set, is not overwritten.
    /// </summary>
    public sealed class ProcessStatusUnlockContext : IAsyncDisposable
    {
        private readonly WorkflowRuntime _runtime;
        private readonly ProcessInstance _processInstance;
        private ProcessStatusToSet? _statusToSet;
        private bool _disposed;

        public ProcessStatusUnlockContext(WorkflowRuntime runtime, ProcessInstance processInstance)
        {
            _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
            _processInstance = processInstance ?? throw new ArgumentNullException(nameof(processInstance));
        }

        /// <summary>
        /// Records the status to apply on disposal; a later call replaces an earlier one.
        /// </summary>
        public void SetProcessStatus(ProcessStatusToSet statusToSet)
        {
            _statusToSet = statusToSet;
        }

        /// <summary>
        /// Unlock sets Idled or Finalized by the current activity of the process; Idled when the
        /// instance has no current activity. Runs once only.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_disposed)
                return;

            _disposed = true;

            if (_statusToSet != ProcessStatusToSet.Unlock)
                return;

            if (string.IsNullOrEmpty(_processInstance.CurrentActivityName))
            {
                await _runtime.SetProcessNewStatusAsync(_processInstance, ProcessStatus.Idled).ConfigureAwait(false);
                return;
            }

            await _runtime.SetIdledOrFinalizedStatusAsync(_processInstance, _processInstance.CurrentActivity).ConfigureAwait(false);
        }
    }
}
