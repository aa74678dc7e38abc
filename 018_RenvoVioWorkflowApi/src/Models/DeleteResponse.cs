namespace RenvoVio.Workflow.Api.Models;

/// <summary>
/// How many items a delete removed, as a long like UpdateResponse, since Mongo's DeletedCount is
/// a long.
/// </summary>
internal record DeleteResponse(long DeletedCount);
