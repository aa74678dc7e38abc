namespace RenvoVio.Workflow.Api.Models;

/// <summary>
/// How many items a bulk delete removed.
/// </summary>
internal record DeleteCollectionResponse(long DeletedCount);
