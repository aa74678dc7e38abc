/*
 * Sort column and direction for a table request; direction defaults to descending.
 */
namespace RenvoVio.WorkflowServer.Logging;

public class Sort
{
    public SortColumns Column { get; set; }

    public SortDirections Direction { get; set; } = SortDirections.Desc;
}
