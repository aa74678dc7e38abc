/*
 * Status record: byte status code, lock guid, optional runtime id, set time.
 */
namespace RenvoVio.Workflow.Api.Models
{
    internal record StatusModel(Guid Id, byte StatusCode, Guid Lock, string? RuntimeId, DateTime SetTime);
}
