/*
 * Immutable positional record wrapping a single long value, UpdatedCount, and nothing else.
 */
namespace RenvoVio.Workflow.Api.Models;

internal record UpdateResponse(long UpdatedCount);
