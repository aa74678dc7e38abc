/*
 * Sets how a transition starts a subprocess: startup type, subprocess name and id, which parent
 * parameters are copied, and whether parent state control is disabled. Each method sets one or two
 * fields on the builder's current transition and returns this, so calls chain and the last call
 * for a field wins. The copy strategies write the same SubprocessSpecifiedParameters field as the
 * finalize builder, so setting both on one transition leaves only the list written last.
 */
using System.Collections.Generic;

namespace RenvoVio.Workflow.Core.Model.Builder
{
    internal class TransitionParallelStartBuilder : TransitionBuilderWrapper<TransitionDefinition>, ITransitionParallelStartBuilder
    {
        public TransitionParallelStartBuilder(ITransitionBuilder builder) : base(builder)
        {
        }

        public ITransitionParallelStartBuilder SameThread()
        {
            TransitionDefinition transition = GetCurrent();
            // The three startup types exclude each other; choosing one replaces the previous
            // choice.
            transition.SubprocessStartupType = SubprocessStartupType.SameThread;
            return this;
        }

        public ITransitionParallelStartBuilder AnotherThread()
        {
            TransitionDefinition transition = GetCurrent();
            transition.SubprocessStartupType = SubprocessStartupType.AnotherThread;
            return this;
        }

        public ITransitionParallelStartBuilder TimerQueue()
        {
            TransitionDefinition transition = GetCurrent();
            transition.SubprocessStartupType = SubprocessStartupType.TimerQueue;
            return this;
        }

        public ITransitionParallelStartBuilder SubprocessName(string name)
        {
            TransitionDefinition transition = GetCurrent();
            transition.SubprocessName = name;
            return this;
        }

        public ITransitionParallelStartBuilder SubprocessId(string id)
        {
            TransitionDefinition transition = GetCurrent();
            transition.SubprocessId = id;
            return this;
        }

        public ITransitionParallelStartBuilder AutoSubprocessName()
        {
            TransitionDefinition transition = GetCurrent();
            // Resetting to null undoes an earlier SubprocessName call.
            transition.SubprocessName = null;
            return this;
        }

        public ITransitionParallelStartBuilder AutoSubprocessId()
        {
            TransitionDefinition transition = GetCurrent();
            // Resetting to null undoes an earlier SubprocessId call.
            transition.SubprocessId = null;
            return this;
        }

        public ITransitionParallelStartBuilder CopyAllParameters()
        {
            TransitionDefinition transition = GetCurrent();
            transition.SubprocessStartupParameterCopyStrategy = SubprocessStartupParameterCopyStrategy.CopyAll;
            // Copying everything needs no list, so any stored names are cleared.
            transition.SubprocessSpecifiedParameters = null;

            return this;
        }

        public ITransitionParallelStartBuilder CopyParameters(List<string> parameters)
        {
            TransitionDefinition transition = GetCurrent();
            transition.SubprocessStartupParameterCopyStrategy = SubprocessStartupParameterCopyStrategy.CopySpecified;
            // ["x", "y"] is stored as "x,y"; an empty list stores "", and a null list throws
            // ArgumentNullException.
            transition.SubprocessSpecifiedParameters = string.Join(",", parameters);

            return this;
        }

        public ITransitionParallelStartBuilder IgnoreAllParameters()
        {
            TransitionDefinition transition = GetCurrent();
            transition.SubprocessStartupParameterCopyStrategy = SubprocessStartupParameterCopyStrategy.IgnoreAll;
            // Also clears the list, since no names are needed to ignore everything.
            transition.SubprocessSpecifiedParameters = null;

            return this;
        }

        public ITransitionParallelStartBuilder IgnoreParameters(List<string> parameters)
        {
            TransitionDefinition transition = GetCurrent();
            transition.SubprocessStartupParameterCopyStrategy = SubprocessStartupParameterCopyStrategy.IgnoreSpecified;
            // Stored like CopyParameters; the strategy alone decides whether the listed names are
            // skipped or copied.
            transition.SubprocessSpecifiedParameters = string.Join(",", parameters);

            return this;
        }

        public ITransitionParallelStartBuilder DisableParentProcessControl()
        {
            TransitionDefinition transition = GetCurrent();
            // True turns parent state control off; EnableParentProcessControl sets it back to
            // false.
            transition.DisableParentStateControl = true;

            return this;
        }

        public ITransitionParallelStartBuilder EnableParentProcessControl()
        {
            TransitionDefinition transition = GetCurrent();
            transition.DisableParentStateControl = false;

            return this;
        }
    }
}
