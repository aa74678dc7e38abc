/*
 * NotCorrect, as the first member, is the enum's default value.
 */
namespace RenvoVio.Workflow.Core.Persistence
{
    public enum SortDirection
    {
        NotCorrect,
        Asc,
        Desc
    }
}
