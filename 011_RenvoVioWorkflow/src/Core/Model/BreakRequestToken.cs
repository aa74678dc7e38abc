namespace RenvoVio.Workflow.Core.Model
{
    /// <summary>
    /// A request, raised by an action, to stop the running chain of transitions and move the
    /// process to another activity. The executor reads it after each step; the instance holds
    /// Empty when nothing was requested.
    /// </summary>
    public sealed class BreakRequestToken
    {
        /// <summary>
        /// The token of an instance with no pending request. It is immutable, so one shared
        /// object is enough.
        /// </summary>
        internal static readonly BreakRequestToken Empty = new BreakRequestToken(null, false, false);

        private BreakRequestToken(ActivityDefinition activityToSetAfterExecution, bool breakExecution, bool breakAfterAction)
        {
            ActivityToSetAfterExecution = activityToSetAfterExecution;
            BreakExecution = breakExecution;
            BreakAfterAction = breakAfterAction;
        }

        /// <summary>
        /// Requests a move to the activity. With breakAfterAction the remaining actions of the
        /// executed activity are skipped; otherwise the activity completes first.
        /// </summary>
        internal static BreakRequestToken Create(ActivityDefinition activityToSetAfterExecution, bool breakAfterAction)
        {
            return new BreakRequestToken(activityToSetAfterExecution, true, breakAfterAction);
        }

        /// <summary>
        /// True when the chain of transitions must stop after the current step.
        /// </summary>
        public bool BreakExecution { get; }

        /// <summary>
        /// The activity the process goes to once the chain has stopped; null only stops it.
        /// </summary>
        public ActivityDefinition ActivityToSetAfterExecution { get; }

        /// <summary>
        /// True when the request takes effect right after the action that raised it, so the
        /// activity executor must not run the actions that follow it.
        /// </summary>
        public bool BreakAfterAction { get; }
    }
}
