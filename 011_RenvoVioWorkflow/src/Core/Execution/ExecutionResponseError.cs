using System;

namespace RenvoVio.Workflow.Core.Execution
{
    /// <summary>
    /// The answer of the activity executor when a condition or an action threw. The names tell
    /// which activity and transition were being executed; either may be null.
    /// </summary>
    internal sealed class ExecutionResponseError : ExecutionResponse
    {
        public ExecutionResponseError(Guid processId, Exception exception, string executedActivityName, string executedTransitionName)
            : base(processId, executedActivityName, executedTransitionName, false)
        {
            Exception = exception;
        }

        public Exception Exception { get; }

        public override bool IsError => true;
    }
}
