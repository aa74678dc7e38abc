/*
 * Maps a WorkflowApprovalHistory row to ApprovalModel. The attributes set the key, the required
 * state columns and the column lengths. ToModel splits AllowedTo back into a list and defaults a
 * missing Sort.
 */
using System;
using RenvoVio.DataEngine.Attributes;
using RenvoVio.Workflow.Api.Models;

namespace RenvoVio.Workflow.Api.Sql.Entities;

/// <summary>
/// One step of a process's approval history; AllowedTo is the comma-separated identity list the
/// approval filter converter also produces.
/// </summary>
[TableName("WorkflowApprovalHistory")]
internal class ApprovalEntity
{
    [PrimaryKey]
    public Guid Id { get; set; }

    public Guid ProcessId { get; set; }

    [DataLength(256)]
    public string? IdentityId { get; set; }

    public string? AllowedTo { get; set; }

    public DateTime? TransitionTime { get; set; }

    /// <summary>
    /// A null Sort becomes 0 in the model, so an unset order and an explicit 0 look the same to
    /// callers.
    /// </summary>
    public long? Sort { get; set; }

    [DataRequired]
    public string InitialState { get; set; } = null!;

    [DataRequired]
    public string DestinationState { get; set; } = null!;

    public string? TriggerName { get; set; }

    public string? Commentary { get; set; }

    [DataLength(128)]
    public string? TenantId { get; set; }

    public ApprovalModel ToModel()
        => new(Id, ProcessId, IdentityId, Converter.FromCommaSeparatedString(AllowedTo), TransitionTime, Sort ?? 0,
            InitialState, DestinationState, TriggerName, Commentary);
}
