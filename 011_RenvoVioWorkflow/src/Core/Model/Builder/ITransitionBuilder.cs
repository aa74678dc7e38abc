/*
 * Configures one transition: its endpoints, its trigger (automatic, timer or command), direction,
 * condition mode, parallel role, annotations, commentary and diagram coordinates. Several calls
 * switch to a narrower builder. Each of those still inherits ITransitionBuilder, so the chain can
 * return to plain transition settings.
 */
namespace RenvoVio.Workflow.Core.Model.Builder
{
    public interface ITransitionBuilder : IProcessDefinitionBuilder
    {
        ITransitionBuilder Name(string name);

        ITransitionBuilder From(ActivityDefinition activityDefinition);

        ITransitionBuilder To(ActivityDefinition activityDefinition);

        ITransitionBuilder Auto();

        ITransitionBuilder TriggeredByTimer(TimerDefinition timerDefinition);

        /// <summary>
        /// TriggeredByCommand and UpdateCommandTrigger both return ITransitionCommandBuilder, where
        /// actor restrictions for the command are set.
        /// </summary>
        ITransitionCommandBuilder TriggeredByCommand(CommandDefinition commandDefinition);

        ITransitionCommandBuilder UpdateCommandTrigger();

        ITransitionBuilder Direct();

        ITransitionBuilder Reverse();

        ITransitionBuilder DirectionNotSpecified();

        /// <summary>
        /// Conditional opens ITransitionConditionsBuilder for conditions and expressions, while
        /// Always and Otherwise stay on this builder.
        /// </summary>
        ITransitionConditionsBuilder Conditional();

        ITransitionBuilder Always();

        ITransitionBuilder Otherwise();
        ITransitionBuilder CreateOrUpdateAnnotation(string name, string value);

        ITransitionBuilder CreateOrUpdateAnnotation(string name, object value);

        ITransitionBuilder DeleteAnnotation(string name);

        ITransitionBuilder NotParallel();

        ITransitionParallelStartBuilder ParallelStart();

        ITransitionParallelFinalizeBuilder ParallelFinalize();

        ITransitionBuilder CreateCommentary(string comment);

        ITransitionBuilder AppendCommentary(string comment);

        ITransitionBuilder DeleteCommentary();

        /// <summary>
        /// SetX and SetY take nullable ints, so null is an accepted coordinate.
        /// </summary>
        ITransitionBuilder SetX(int? x);

        ITransitionBuilder SetY(int? y);

        TransitionDefinition Transition { get; }

        ITransitionBuilder Ref(out TransitionDefinition transition);
    }
}
