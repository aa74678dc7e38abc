/*
 * Two-valued outcome of a database connection check: connected or failed.
 */
namespace RenvoVio.Workflow.Api.Models;

internal enum DatabaseStatus
{
    Connected,
    ConnectionFailed
}
