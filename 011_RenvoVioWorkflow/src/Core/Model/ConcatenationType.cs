/*
 * Names the two ways to combine items: And or Or.
 */
namespace RenvoVio.Workflow.Core.Model
{
    public enum ConcatenationType
    {
        And,
        Or
    }
}
