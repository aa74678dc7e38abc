/*
 * Separates ordinary activities from inline ones, which carry a scheme code.
 */
namespace RenvoVio.Workflow.Core.Model
{
    public enum ActivityType
    {
        Ordinary,
        Inline
    }
}
