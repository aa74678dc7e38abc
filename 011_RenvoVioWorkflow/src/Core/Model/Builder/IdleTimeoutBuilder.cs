namespace RenvoVio.Workflow.Core.Model.Builder
{
    /// <summary>
    ///     Implements the creation of the idle <see cref="ActivityTimeout" />.
    /// </summary>
    /// <seealso cref="RenvoVio.Workflow.Core.Model.Builder.ActivityBuilderWrapper{RenvoVio.Workflow.Core.Model.ActivityTimeout}" />
    /// <seealso cref="IIdleTimeoutBuilder" />
    /// <summary>
    /// Initializes a new instance of the <see cref="IdleTimeoutBuilder" /> class.
    /// </summary>
    /// <param name="builder">The builder.</param>
    internal class IdleTimeoutBuilder : ActivityBuilderWrapper<ActivityTimeout>, IIdleTimeoutBuilder
    {
        /// <summary>
        /// Idle timeouts can only move the process; there is no retry here, unlike the execution
        /// timeout builder.
        /// </summary>
        public IdleTimeoutBuilder(ActivityBuilder builder) : base(builder)
        {
        }

        /// <summary>
        /// Moves the process to <see cref="ActivityDefinition" />.
        /// </summary>
        /// <param name="activity">The activity.</param>
        public IActivityBuilder SetActivity(ActivityDefinition activity)
        {
            var current = GetCurrent();
            current.Type = ActivityTimeoutType.SetActivity;
            // A retry count left from before is reset, so only the move target stays set.
            current.RetryCount = 0;
            // Stores only the activity name; a null activity throws here after Type and RetryCount
            // were already changed.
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
            // The state name is stored as given, with no check that the state exists.
            current.NameForSet = stateName;
            return Builder;
        }
    }
}
