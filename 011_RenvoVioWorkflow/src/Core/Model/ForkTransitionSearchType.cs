/*
 * Limits a transition search to non-fork transitions, fork transitions, or both.
 */
namespace RenvoVio.Workflow.Core.Model
{
    public enum ForkTransitionSearchType
    {
        NotFork,
        Fork,
        Both
    }
}
