/*
 * Enums that pick the column and direction for sorting log entries.
 */
namespace RenvoVio.WorkflowServer.Logging;

public enum SortColumns
{
    Timestamp,
    Type
}

public enum SortDirections
{
    Asc,
    Desc
}
