using System;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// Loads the parameters of an instance that was built without them, once, after the caller has
    /// locked the process. The context belongs to one operation: after disposal it loads nothing.
    /// </summary>
    public sealed class ProcessLoadContext : IDisposable
    {
        private readonly WorkflowRuntime _runtime;
        private readonly ProcessInstance _processInstance;
        private bool _parametersLoaded;
        private bool _disposed;

        public ProcessLoadContext(WorkflowRuntime runtime, ProcessInstance processInstance)
        {
            _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
            _processInstance = processInstance ?? throw new ArgumentNullException(nameof(processInstance));
        }

        /// <summary>
        /// Fills the system and the persisted parameters of the instance from persistence; calls
        /// after the first do nothing. Throws ObjectDisposedException after disposal.
        /// </summary>
        public async Task LoadAllParametersAsync()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(ProcessLoadContext));

            if (_parametersLoaded)
                return;

            await _runtime.PersistenceProvider.FillProcessParametersAsync(_processInstance).ConfigureAwait(false);
            _parametersLoaded = true;
        }

        public void Dispose()
        {
            _disposed = true;
        }
    }
}
