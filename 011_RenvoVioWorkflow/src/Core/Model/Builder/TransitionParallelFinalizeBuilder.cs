/*
 * Sets how a transition that finalizes a subprocess merges parameters back, and whether the merge
 * runs through set-state or through execution. Each method edits the builder's current transition
 * and returns this, so calls chain and the last call for a field wins. The parameter strategies
 * share SubprocessSpecifiedParameters: the two "all" strategies clear it to null, and the
 * "specified" ones store the names joined by commas.
 */
using System.Collections.Generic;

namespace RenvoVio.Workflow.Core.Model.Builder
{
    internal class TransitionParallelFinalizeBuilder : TransitionBuilderWrapper<TransitionDefinition>, ITransitionParallelFinalizeBuilder
    {
        public TransitionParallelFinalizeBuilder(ITransitionBuilder builder) : base(builder)
        {
        }

        public ITransitionParallelFinalizeBuilder OverwriteAllNullParameters()
        {
            TransitionDefinition transition = GetCurrent();
            transition.SubprocessFinalizeParameterMergeStrategy =
                SubprocessFinalizeParameterMergeStrategy.OverwriteAllNulls;
            // Clearing the list removes names left by an earlier OverwriteParameters or
            // DontOverwriteParameters call.
            transition.SubprocessSpecifiedParameters = null;
            return this;
        }

        public ITransitionParallelFinalizeBuilder OverwriteAllParameters()
        {
            TransitionDefinition transition = GetCurrent();
            transition.SubprocessFinalizeParameterMergeStrategy =
                SubprocessFinalizeParameterMergeStrategy.OverwriteAll;
            transition.SubprocessSpecifiedParameters = null;

            return this;
        }

        public ITransitionParallelFinalizeBuilder OverwriteParameters(List<string> parameters)
        {
            TransitionDefinition transition = GetCurrent();
            transition.SubprocessFinalizeParameterMergeStrategy =
                SubprocessFinalizeParameterMergeStrategy.OverwriteSpecified;
            // ["a", "b"] is stored as "a,b"; an empty list stores "", and a null list makes
            // string.Join throw ArgumentNullException.
            transition.SubprocessSpecifiedParameters = string.Join(",", parameters);

            return this;
        }

        public ITransitionParallelFinalizeBuilder DontOverwriteParameters(List<string> parameters)
        {
            TransitionDefinition transition = GetCurrent();
            transition.SubprocessFinalizeParameterMergeStrategy =
                SubprocessFinalizeParameterMergeStrategy.DontOverwriteSpecified;
            // Same storage as OverwriteParameters; only the strategy tells whether the listed
            // names are kept or overwritten.
            transition.SubprocessSpecifiedParameters = string.Join(",", parameters);

            return this;
        }

        public ITransitionParallelFinalizeBuilder MergeUsingSetState()
        {
            TransitionDefinition transition = GetCurrent();
            // True selects merging through set-state; MergeUsingExecution sets false, and
            // whichever is called last wins.
            transition.MergeViaSetState = true;
            return this;
        }

        public ITransitionParallelFinalizeBuilder MergeUsingExecution()
        {
            TransitionDefinition transition = GetCurrent();
            transition.MergeViaSetState = false;
            return this;
        }
    }
}
