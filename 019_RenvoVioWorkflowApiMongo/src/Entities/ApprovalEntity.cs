using System;
using RenvoVio.Workflow.Api.Models;

namespace RenvoVio.Workflow.Api.Mongo.Entities;

/// <summary>
/// One step of a process's approval history. AllowedTo is kept as one comma-separated string, as
/// the engine writes it, and split into a list in ToModel.
/// </summary>
internal class ApprovalEntity
{
    public Guid Id { get; set; }
    public Guid ProcessId { get; set; }
    public string IdentityId { get; set; }
    public string? AllowedTo { get; set; }
    public DateTime? TransitionTime { get; set; }
    public long Sort { get; set; }
    public string InitialState { get; set; }
    public string DestinationState { get; set; }
    public string TriggerName { get; set; }
    public string Commentary { get; set; }
    public string? TenantId { get; set; }

    public ApprovalModel ToModel()
        => new(Id, ProcessId, IdentityId, Converter.FromCommaSeparatedString(AllowedTo), TransitionTime, Sort,
            InitialState, DestinationState, TriggerName, Commentary);
}
