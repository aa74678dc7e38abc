/*
 * Maps a WorkflowProcessTransitionHistory row to TransitionModel. The arguments follow the same
 * order as the MongoDB TransitionEntity, so both back ends produce the same model from the same
 * data. TenantId stays on the entity and is not passed to the model.
 */
using System;
using RenvoVio.DataEngine.Attributes;
using RenvoVio.Workflow.Api.Models;

namespace RenvoVio.Workflow.Api.Sql.Entities;

[TableName("WorkflowProcessTransitionHistory")]
internal class TransitionEntity
{
    [PrimaryKey]
    public Guid Id { get; set; }

    public Guid ProcessId { get; set; }

    /// <summary>
    /// The four identity and name columns are capped at 256 characters, the same length as
    /// ApprovalEntity.IdentityId.
    /// </summary>
    [DataLength(256)]
    public string? ExecutorIdentityId { get; set; }

    [DataLength(256)]
    public string? ActorIdentityId { get; set; }

    [DataLength(256)]
    public string? ExecutorName { get; set; }

    [DataLength(256)]
    public string? ActorName { get; set; }

    /// <summary>
    /// Both activity names are required columns, so the model always receives a from and a to
    /// activity.
    /// </summary>
    [DataRequired]
    public string FromActivityName { get; set; } = null!;

    [DataRequired]
    public string ToActivityName { get; set; } = null!;

    public string? ToStateName { get; set; }

    public DateTime TransitionTime { get; set; }

    public string? TransitionClassifier { get; set; }

    public bool IsFinalised { get; set; }

    public string? FromStateName { get; set; }

    public string? TriggerName { get; set; }

    public DateTime? StartTransitionTime { get; set; }

    /// <summary>
    /// The duration is passed through as nullable; a row without one gives a null in the model.
    /// </summary>
    public long? TransitionDuration { get; set; }

    [DataLength(128)]
    public string? TenantId { get; set; }

    public TransitionModel ToModel()
        => new(Id, ProcessId, ExecutorIdentityId, ActorIdentityId, ExecutorName, ActorName, FromActivityName,
            ToActivityName, ToStateName, TransitionTime, TransitionClassifier, IsFinalised, FromStateName, TriggerName,
            StartTransitionTime, TransitionDuration);
}
