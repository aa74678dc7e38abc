namespace RenvoVio.Workflow.Api.Models
{
    /// <summary>
    /// Represents paging parameters, incoming through query string
    /// </summary>
    /// <param name="PageIndex"></param>
    /// <param name="PageSize"></param>
    internal record Paging(int PageIndex, int PageSize);
}
