using System;

namespace RenvoVio.Workflow.Core.Model.Builder
{
    /// <summary>
    ///     Implements the creation of <see cref="ActivityTimeout" />.
    /// </summary>
    /// <seealso cref="RenvoVio.Workflow.Core.Model.Builder.ActivityBuilderWrapper{RenvoVio.Workflow.Core.Model.ActivityTimeout}" />
    /// <seealso cref="IExecutionTimeoutBuilder" />
    /// <summary>
    /// Initializes a new instance of the <see cref="ActivityTimeoutBuilder" /> class.
    /// </summary>
    /// <param name="builder">The builder.</param>
    internal class ActivityTimeoutBuilder : ActivityBuilderWrapper<ActivityTimeout>, IExecutionTimeoutBuilder
    {
        /// <summary>
        /// Timeout setters edit the timeout the activity builder currently holds and hand control
        /// back to that activity builder.
        /// </summary>
        public ActivityTimeoutBuilder(ActivityBuilder builder) : base(builder)
        {
        }

        /// <summary>
        /// Repeats the activity execution after a timeout <paramref name="retryCount" />.
        /// </summary>
        /// <param name="retryCount">The retry count.</param>
        public IActivityBuilder Retry(int retryCount)
        {
            // Zero or a negative count is rejected before anything changes, so a failed call
            // leaves the timeout untouched.
            if (retryCount <= 0)
            {
                throw new ArgumentException("Retry count should be greater than 0");
            }

            var current = GetCurrent();
            current.Type = ActivityTimeoutType.Retry;
            // A retry timeout has no target, so the target name from an earlier SetActivity or
            // SetState call is cleared.
            current.NameForSet = null;
            current.RetryCount = retryCount;
            return Builder;
        }

        /// <summary>
        /// Moves the process to <see cref="ActivityDefinition" />.
        /// </summary>
        /// <param name="activity">The activity.</param>
        public IActivityBuilder SetActivity(ActivityDefinition activity)
        {
            var current = GetCurrent();
            current.Type = ActivityTimeoutType.SetActivity;
            // Switching to a move clears a retry count left by an earlier Retry call, so only one
            // timeout kind's fields stay set.
            current.RetryCount = 0;
            // Only the activity name is stored; a null activity throws here after Type and
            // RetryCount were already changed.
            current.NameForSet = activity.Name;

            return Builder;
        }

        /// <summary>
        /// Gives the state <paramref name="stateName" />.
        /// </summary>
        /// <param name="stateName">The activity state.</param>
        public IActivityBuilder SetState(string stateName)
        {
            var current = GetCurrent();
            current.Type = ActivityTimeoutType.SetState;
            current.RetryCount = 0;
            // The state name is stored as given, with no check that such a state exists.
            current.NameForSet = stateName;
            return Builder;
        }
    }
}
