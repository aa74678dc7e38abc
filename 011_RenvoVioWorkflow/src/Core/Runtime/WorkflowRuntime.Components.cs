using System.Collections.Generic;
using System.Threading;
using RenvoVio.Workflow.Core.Execution;
using RenvoVio.Workflow.Core.Runtime.ProcessRestoring;

namespace RenvoVio.Workflow.Core.Runtime
{
    public sealed partial class WorkflowRuntime
    {
        private ProcessExecutor _processExecutor;
        private AuthorizationRuleExecutor _authorizationRuleExecutor;

        /// <summary>
        /// Executes activities and transitions of the processes of this runtime. Created on first
        /// use; it holds no state of its own beyond the runtime.
        /// </summary>
        internal ProcessExecutor ProcessExecutor =>
            LazyInitializer.EnsureInitialized(ref _processExecutor, () => new ProcessExecutor(this));

        /// <summary>
        /// Evaluates the actors (rules) of transitions for identities.
        /// </summary>
        internal AuthorizationRuleExecutor AuthorizationRuleExecutor =>
            LazyInitializer.EnsureInitialized(ref _authorizationRuleExecutor, () => new AuthorizationRuleExecutor(this));

        /// <summary>
        /// Handlers that plugins hook into fixed points of process execution.
        /// </summary>
        internal ProcessHandlerManager ProcessHandlerManager { get; } = new ProcessHandlerManager();

        /// <summary>
        /// Restorers asked, in this order, how to restore a process left unfinished by a stopped
        /// server; the first that claims the process decides. Empty: every process is restored
        /// the default way. Add to it before the runtime starts.
        /// </summary>
        public List<IProcessRestorer> ProcessRestorers { get; } = new List<IProcessRestorer>();
    }
}
