/*
 * The fork role of a transition: none, fork start, fork end, or unknown.
 */
namespace RenvoVio.Workflow.Core.Model
{
    public enum TransitionForkType
    {
        NotFork,
        ForkStart,
        ForkEnd,
        ForkUnknown
    }
}
