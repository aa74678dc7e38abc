/*
 * Scopes one API operation to a using block: construction registers it with the shutdown manager
 * and throws ShutdownException if the manager refuses, and Dispose ends it. The _disposed flag,
 * swapped with Interlocked, ends the operation only once, however many times Dispose is called.
 */
using System;
using System.Threading;
using RenvoVio.Workflow.Core.Fault;

namespace RenvoVio.Workflow.Core.Runtime.Shutdown
{
    public sealed class ShutdownWatcher : IDisposable
    {
        private readonly IShutdownManager _shutdownManager;

        private int _disposed;

        public ShutdownWatcher(IShutdownManager shutdownManager)
        {
            if (shutdownManager is null)
            {
                throw new ArgumentNullException(nameof(shutdownManager));
            }

            // When the constructor throws, no instance exists and no Dispose runs, so the
            // manager's counter stays balanced.
            if (!shutdownManager.TryBeginOperation())
            {
                throw new ShutdownException();
            }

            _shutdownManager = shutdownManager;
        }

        public void Dispose()
        {
            if (Interlocked.CompareExchange(ref _disposed, 1, 0) == 0)
            {
                _shutdownManager.EndOperation();
            }
        }
    }
}
