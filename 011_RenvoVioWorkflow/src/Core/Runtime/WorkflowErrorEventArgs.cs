using System;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;

namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// Raised when the execution of a process fails. Handlers may change ProcessStatus, choose an
    /// activity to set afterwards with ActivityToSet, and suppress the rethrow of the exception.
    /// </summary>
    public class WorkflowErrorEventArgs : EventArgs
    {
        public WorkflowErrorEventArgs(ProcessInstance processInstance, ProcessStatus processStatus, TransitionDefinition executedTransition, Exception exception)
        {
            ProcessInstance = processInstance;
            ProcessStatus = processStatus;
            ExecutedTransition = executedTransition;
            Exception = exception;
        }

        public ProcessInstance ProcessInstance { get; }

        /// <summary>
        /// Transition that was being executed when the error occurred; null when unknown.
        /// </summary>
        public TransitionDefinition ExecutedTransition { get; }

        public Exception Exception { get; }

        /// <summary>
        /// Status the process gets after the error; starts with the status the runtime chose.
        /// </summary>
        public ProcessStatus ProcessStatus { get; set; }

        /// <summary>
        /// Activity set with execution after the status; null leaves the process where it is.
        /// </summary>
        public ActivityDefinition ActivityToSet { get; set; }

        /// <summary>
        /// When true, the exception is not rethrown to the caller of the execution.
        /// </summary>
        public bool SuppressThrow { get; set; }
    }
}
