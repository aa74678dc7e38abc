/*
 * Tags a transition as direct, reverse, or not specified.
 */
namespace RenvoVio.Workflow.Core.Model
{
    public enum TransitionClassifier
    {
        NotSpecified,
        Direct,
        Reverse
    }
}
