/*
 * Enumerates the fields of an approval record, from Id through Commentary.
 */
namespace RenvoVio.Workflow.Api.Models;

internal enum ApprovalField
{
    Id,
    ProcessId,
    IdentityId,
    AllowedTo,
    TransitionTime,
    Sort,
    InitialState,
    DestinationState,
    TriggerName,
    Commentary
}
