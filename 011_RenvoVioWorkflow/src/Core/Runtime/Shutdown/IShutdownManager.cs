using System;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Core.Runtime.Shutdown
{
    /// <summary>
    /// Tracks the lifecycle of a runtime and the API operations in flight, so shutdown can wait for
    /// them and stop the background processes.
    /// </summary>
    public interface IShutdownManager
    {
        ShutdownManagerState State { get; }

        /// <summary>
        /// Adds a process to stop on shutdown; allowed only while stopped.
        /// </summary>
        void RegisterBackgroundProcess(IBackgroundProcess backgroundProcess);

        void Start();

        /// <summary>
        /// Waits up to the timeout for operations in flight, then stops the background processes.
        /// </summary>
        Task ShutdownAsync(TimeSpan timeout);

        /// <summary>
        /// Takes an operation slot; false when the runtime is not running.
        /// </summary>
        bool TryBeginOperation();

        /// <summary>
        /// Releases a slot taken by TryBeginOperation.
        /// </summary>
        void EndOperation();
    }
}
