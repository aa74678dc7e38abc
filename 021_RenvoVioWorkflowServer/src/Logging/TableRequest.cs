/*
 * Filter, sort and paging for a table query; pages default to 100 rows starting at index 1.
 */
namespace RenvoVio.WorkflowServer.Logging;

public class TableRequest
{
    public TableFilter Filter { get; set; } = new();

    public Sort Sort { get; set; } = new();

    public int PageSize { get; set; } = 100;

    public int PageIndex { get; set; } = 1;
}
