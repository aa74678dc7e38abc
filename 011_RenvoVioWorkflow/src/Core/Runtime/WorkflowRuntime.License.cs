using System;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.License;

namespace RenvoVio.Workflow.Core.Runtime
{
    public sealed partial class WorkflowRuntime
    {
        private readonly object _licenseSemaphoreLock = new object();

        /// <summary>
        /// Bounds the executions (commands, timers) that run at once to the licence's
        /// MaxNumberOfThreads; null when the licence sets no limit (a negative number).
        /// </summary>
        private SemaphoreSlim _licenseSemaphore;

        private int? _licenseSemaphoreSize;

        /// <summary>
        /// Set inside an execution that holds a slot, so executions it starts in turn (a command
        /// executed by an action, for example) run in the same slot instead of waiting for a
        /// second one that may never free.
        /// </summary>
        private readonly AsyncLocal<bool> _holdsLicenseSlot = new AsyncLocal<bool>();

        /// <summary>
        /// Runs the execution in one of the licence's MaxNumberOfThreads slots. The wait lasts at
        /// most Settings.LicenseSemaphoreTimeout milliseconds (-1: no limit); then LicenseException
        /// is thrown and the execution does not run.
        /// </summary>
        internal async Task<T> ExecuteWithLicenseSemaphoreAsync<T>(Func<Task<T>> execution, CancellationToken token = default)
        {
            if (execution == null)
                throw new ArgumentNullException(nameof(execution));

            if (_holdsLicenseSlot.Value)
                return await execution().ConfigureAwait(false);

            var (semaphore, size) = GetLicenseSemaphore();
            if (semaphore == null)
                return await execution().ConfigureAwait(false);

            if (!await semaphore.WaitAsync(Settings.LicenseSemaphoreTimeout, token).ConfigureAwait(false))
                throw new LicenseException($"All {size} threads allowed by your license are busy; the execution waited {Settings.LicenseSemaphoreTimeout} ms for a free one.");

            try
            {
                _holdsLicenseSlot.Value = true;
                return await execution().ConfigureAwait(false);
            }
            finally
            {
                // The slot goes back to the semaphore it was taken from, even if the licence has
                // replaced that semaphore meanwhile.
                semaphore.Release();
            }
        }

        /// <summary>
        /// ExecuteWithLicenseSemaphoreAsync for an execution without a result.
        /// </summary>
        internal Task ExecuteWithLicenseSemaphoreAsync(Func<Task> execution, CancellationToken token = default)
        {
            if (execution == null)
                throw new ArgumentNullException(nameof(execution));

            return ExecuteWithLicenseSemaphoreAsync(async () =>
            {
                await execution().ConfigureAwait(false);
                return true;
            }, token);
        }

        private (SemaphoreSlim Semaphore, int Size) GetLicenseSemaphore()
        {
            var maxNumberOfThreads = Licensing.MaxNumberOfThreads;
            lock (_licenseSemaphoreLock)
            {
                if (_licenseSemaphoreSize != maxNumberOfThreads)
                    RefreshLicenseSemaphore(maxNumberOfThreads);

                return (_licenseSemaphore, maxNumberOfThreads);
            }
        }

        /// <summary>
        /// A new semaphore replaces the old one when the limit changes; executions holding a slot
        /// of the old one finish there, so for a moment the old and the new limit overlap.
        /// </summary>
        private void RefreshLicenseSemaphore(int maxNumberOfThreads)
        {
            lock (_licenseSemaphoreLock)
            {
                if (_licenseSemaphoreSize == maxNumberOfThreads)
                    return;

                _licenseSemaphore = maxNumberOfThreads < 0 ? null : new SemaphoreSlim(maxNumberOfThreads, maxNumberOfThreads);
                _licenseSemaphoreSize = maxNumberOfThreads;
            }
        }

        private void OnLicenseThreadsCountChanged(object sender, TheadsCountChangedEventArgs e)
        {
            RefreshLicenseSemaphore(e.NewValue);
        }
    }
}
