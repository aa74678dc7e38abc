namespace RenvoVio.Workflow.Api.Mongo.Entities;

/// <summary>
/// The one document a $count stage named "Total" gives.
/// </summary>
internal class TotalEntity
{
    public long Total { get; set; }
}
