namespace RenvoVio.Workflow.Api.Models;

/// <summary>
/// A single create carries no data; success is the response itself.
/// </summary>
internal record CreateResponse;
