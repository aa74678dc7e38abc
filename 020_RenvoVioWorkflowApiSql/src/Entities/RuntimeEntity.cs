/*
 * Maps a WorkflowRuntime row to RuntimeModel, passing every column through unchanged.
 */
using System;
using RenvoVio.DataEngine.Attributes;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Api.Sql.Entities;

/// <summary>
/// Runtimes are shared by all tenants, so this table has no TenantId.
/// </summary>
[TableName("WorkflowRuntime")]
internal class RuntimeEntity
{
    /// <summary>
    /// The key is a required string of at most 450 characters rather than a Guid.
    /// </summary>
    [PrimaryKey]
    [DataRequired]
    [DataLength(450)]
    public string RuntimeId { get; set; } = null!;

    public Guid Lock { get; set; }

    public RuntimeStatus Status { get; set; }

    [DataLength(450)]
    public string? RestorerId { get; set; }

    /// <summary>
    /// All three times stay null until the runtime records them; the model receives them as
    /// nullable values.
    /// </summary>
    public DateTime? NextTimerTime { get; set; }

    public DateTime? NextServiceTimerTime { get; set; }

    public DateTime? LastAliveSignal { get; set; }

    public RuntimeModel ToModel()
        => new(RuntimeId, Lock, Status, RestorerId, NextTimerTime, NextServiceTimerTime, LastAliveSignal);
}
