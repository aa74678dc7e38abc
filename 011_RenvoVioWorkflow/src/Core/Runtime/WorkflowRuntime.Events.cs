using System;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Utils;

namespace RenvoVio.Workflow.Core.Runtime
{
    public sealed partial class WorkflowRuntime
    {
        /// <summary>
        /// Raised when a process moves to another activity; TransitionalProcessWasCompleted tells
        /// whether the chain of automatic transitions has ended.
        /// </summary>
        public event AsyncEventHandler<ProcessActivityChangedEventArgs> OnProcessActivityChangedAsync;

        public event AsyncEventHandler<ProcessStatusChangedEventArgs> OnProcessStatusChangedAsync;

        /// <summary>
        /// Raised when a process fails. Handlers may change ProcessStatus and ActivityToSet, or set
        /// SuppressThrow; the runtime applies their choice.
        /// </summary>
        public event AsyncEventHandler<WorkflowErrorEventArgs> OnWorkflowErrorAsync;

        public event AsyncEventHandler<RuntimeStartEventArgs> OnRuntimeStartAsync;

        public event AsyncEventHandler<EventArgs> OnRuntimeShutdownAsync;

        /// <summary>
        /// Raised after a process was moved to a new version of its scheme.
        /// </summary>
        public event AsyncEventHandler<SchemaWasChangedEventArgs> OnSchemaWasChangedAsync;

        /// <summary>
        /// Raised after the global code actions were compiled; the arguments carry the compilation
        /// errors by action name.
        /// </summary>
        public event EventHandler<CodeActionsCompiledEventArgs> GlobalCodeActionsCompiled;

        /// <summary>
        /// Handlers run one after another in subscription order; the first exception stops the
        /// rest and reaches the caller.
        /// </summary>
        public Task InvokeProcessActivityChangedAsync(ProcessActivityChangedEventArgs args, CancellationToken token = default)
        {
            return OnProcessActivityChangedAsync.InvokeSerialAsync(this, args, token);
        }

        public Task InvokeProcessStatusChangedAsync(ProcessStatusChangedEventArgs args, CancellationToken token = default)
        {
            return OnProcessStatusChangedAsync.InvokeSerialAsync(this, args, token);
        }

        /// <summary>
        /// Serial, so each handler sees the changes the previous ones made to the arguments.
        /// </summary>
        public Task InvokeOnWorkflowErrorAsync(WorkflowErrorEventArgs args, CancellationToken token = default)
        {
            return OnWorkflowErrorAsync.InvokeSerialAsync(this, args, token);
        }
    }
}
