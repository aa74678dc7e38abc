namespace RenvoVio.Workflow.Api.Models;

/// <summary>
/// How many items a bulk create inserted.
/// </summary>
internal record CreateCollectionResponse(int CreatedCount);
