/*
 * Sets how a parallel branch is merged on finalize. It chooses which parameters are overwritten:
 * all, the null ones, a listed set, or all except a listed set. It also chooses whether merging
 * uses set-state or execution.
 */
using System.Collections.Generic;

namespace RenvoVio.Workflow.Core.Model.Builder
{
    public interface ITransitionParallelFinalizeBuilder : ITransitionBuilder, IProcessDefinitionBuilder
    {
        ITransitionParallelFinalizeBuilder OverwriteAllNullParameters();

        ITransitionParallelFinalizeBuilder OverwriteAllParameters();

        ITransitionParallelFinalizeBuilder OverwriteParameters(List<string> parameters);

        ITransitionParallelFinalizeBuilder DontOverwriteParameters(List<string> parameters);

        ITransitionParallelFinalizeBuilder MergeUsingSetState();

        ITransitionParallelFinalizeBuilder MergeUsingExecution();
    }
}
