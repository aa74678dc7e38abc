using System;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// One record of the transition history of a process. The actor is the identity the
    /// transition was executed for, the executor the identity that executed it.
    /// </summary>
    public class ProcessHistoryItem
    {
        public Guid ProcessId { get; set; }

        public string ActorIdentityId { get; set; }

        public string ActorName { get; set; }

        public string ExecutorIdentityId { get; set; }

        public string ExecutorName { get; set; }

        public string FromActivityName { get; set; }

        public string FromStateName { get; set; }

        public string ToActivityName { get; set; }

        public string ToStateName { get; set; }

        public TransitionClassifier TransitionClassifier { get; set; }

        public string TriggerName { get; set; }

        /// <summary>
        /// Time the transitional process started; null for records written without it.
        /// </summary>
        public DateTime? StartTransitionTime { get; set; }

        public DateTime TransitionTime { get; set; }

        /// <summary>
        /// Duration of the transitional process in milliseconds, when known.
        /// </summary>
        public long? TransitionDuration { get; set; }

        /// <summary>
        /// True when the record ends a transitional process.
        /// </summary>
        public bool IsFinalised { get; set; }
    }
}
