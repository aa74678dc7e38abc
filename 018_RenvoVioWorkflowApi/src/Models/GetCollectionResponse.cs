namespace RenvoVio.Workflow.Api.Models;

/// <summary>
/// One page of items with the total count of matches. The total is a long so Mongo counts fit;
/// int counts widen to it.
/// </summary>
internal record GetCollectionResponse<T>(T[] Items, long Total);
