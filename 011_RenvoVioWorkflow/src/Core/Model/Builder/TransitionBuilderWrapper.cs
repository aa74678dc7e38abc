/*
 * Lets a sub-builder that edits part of a transition also offer the full transition API, by
 * forwarding every ITransitionBuilder member to the transition builder it wraps. The same wrapped
 * builder is passed to the base class, so process-level calls are forwarded too. Forwarded calls
 * return the wrapped builder's result, so calling, say, Direct on a sub-builder moves the chain
 * back onto the transition builder.
 */
using System;

namespace RenvoVio.Workflow.Core.Model.Builder
{
    /// <summary>
    /// T is the element type kept in this wrapper's own Current, which is separate from the wrapped
    /// builder's Current. TransitionBuilder sets both to the same transition when it hands out its
    /// command sub-builder.
    /// </summary>
    internal class TransitionBuilderWrapper<T> : ProcessDefinitionBuilderWrapper<T>, ITransitionBuilder
    {
        /// <summary>
        /// Kept here under its transition interface type because the base class holds its reference
        /// privately and only as IProcessDefinitionBuilder.
        /// </summary>
        private ITransitionBuilder Builder { get; }

        protected TransitionBuilderWrapper(ITransitionBuilder builder) : base(builder)
        {
            Builder = builder;
        }

        public ITransitionBuilder Name(string name)
        {
            return Builder.Name(name);
        }

        public ITransitionBuilder From(ActivityDefinition activityDefinition)
        {
            return Builder.From(activityDefinition);
        }

        public ITransitionBuilder To(ActivityDefinition activityDefinition)
        {
            return Builder.To(activityDefinition);
        }

        public ITransitionBuilder Auto()
        {
            return Builder.Auto();
        }

        public ITransitionBuilder TriggeredByTimer(TimerDefinition timerDefinition)
        {
            return Builder.TriggeredByTimer(timerDefinition);
        }

        public ITransitionCommandBuilder TriggeredByCommand(CommandDefinition commandDefinition)
        {
            return Builder.TriggeredByCommand(commandDefinition);
        }

        public ITransitionCommandBuilder UpdateCommandTrigger()
        {
            return Builder.UpdateCommandTrigger();
        }

        public ITransitionBuilder Direct()
        {
            return Builder.Direct();
        }

        public ITransitionBuilder Reverse()
        {
            return Builder.Reverse();
        }

        public ITransitionBuilder DirectionNotSpecified()
        {
            return Builder.DirectionNotSpecified();
        }

        /// <summary>
        /// The wrapped builder answers this call, so the conditions builder returned is the one it
        /// owns, not one belonging to this wrapper.
        /// </summary>
        public ITransitionConditionsBuilder Conditional()
        {
            return Builder.Conditional();
        }

        public ITransitionBuilder Always()
        {
            return Builder.Always();
        }

        public ITransitionBuilder Otherwise()
        {
            return Builder.Otherwise();
        }

        public ITransitionBuilder CreateOrUpdateAnnotation(string name, string value)
        {
            return Builder.CreateOrUpdateAnnotation(name, value);
        }

        public ITransitionBuilder CreateOrUpdateAnnotation(string name, object value)
        {
            return Builder.CreateOrUpdateAnnotation(name, value);
        }

        public ITransitionBuilder DeleteAnnotation(string name)
        {
            return Builder.DeleteAnnotation(name);
        }

        public ITransitionBuilder NotParallel()
        {
            return Builder.NotParallel();
        }

        public ITransitionParallelStartBuilder ParallelStart()
        {
            return Builder.ParallelStart();
        }

        public ITransitionParallelFinalizeBuilder ParallelFinalize()
        {
            return Builder.ParallelFinalize();
        }
        
        public ITransitionBuilder CreateCommentary(string comment)
        {
            return Builder.CreateCommentary(comment);
        }

        public ITransitionBuilder AppendCommentary(string comment)
        {
            return Builder.AppendCommentary(comment);
        }

        public ITransitionBuilder DeleteCommentary()
        {
            return Builder.DeleteCommentary();
        }

        public ITransitionBuilder SetX(int? x)
        {
            return Builder.SetX(x);
        }

        public ITransitionBuilder SetY(int? y)
        {
            return Builder.SetY(y);
        }

        /// <summary>
        /// Ref and Transition read the wrapped builder's transition, not this wrapper's Current.
        /// They therefore depend on the wrapped builder having a transition assigned.
        /// </summary>
        public ITransitionBuilder Ref(out TransitionDefinition transition)
        {
            return Builder.Ref(out transition);
        }

        public TransitionDefinition Transition => Builder.Transition;
    }
}
