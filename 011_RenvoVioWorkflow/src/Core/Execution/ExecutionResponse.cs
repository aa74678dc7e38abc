using System;

namespace RenvoVio.Workflow.Core.Execution
{
    /// <summary>
    /// The answer of the activity executor to one request: which transition or activity was
    /// executed, or that nothing matched (IsEmplty). An error is answered with the
    /// ExecutionResponseError subclass.
    /// </summary>
    internal class ExecutionResponse
    {
        protected ExecutionResponse(Guid processId, string executedActivityName, string executedTransitionName, bool isEmpty)
        {
            ProcessId = processId;
            ExecutedActivityName = executedActivityName;
            ExecutedTransitionName = executedTransitionName;
            IsEmplty = isEmpty;
        }

        public Guid ProcessId { get; }

        /// <summary>
        /// The activity whose implementation was executed; null for an empty response.
        /// </summary>
        public string ExecutedActivityName { get; }

        /// <summary>
        /// The transition that was executed; null when an activity was executed directly (set
        /// activity, current activity or initial activity).
        /// </summary>
        public string ExecutedTransitionName { get; }

        /// <summary>
        /// True when no condition matched, so nothing was executed and the process stays where it
        /// is.
        /// </summary>
        public bool IsEmplty { get; }

        public virtual bool IsError => false;

        public static ExecutionResponse Create(Guid processId, string executedActivityName, string executedTransitionName)
        {
            return new ExecutionResponse(processId, executedActivityName, executedTransitionName, false);
        }

        public static ExecutionResponse Empty(Guid processId)
        {
            return new ExecutionResponse(processId, null, null, true);
        }
    }
}
