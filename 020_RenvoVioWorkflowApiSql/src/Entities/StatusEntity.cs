/*
 * Maps a WorkflowProcessInstanceStatus row, holding a status byte, a lock Guid, a runtime id and a
 * set time, to StatusModel; rows are filled only through setters and TenantId is not passed on.
 */
using System;
using RenvoVio.DataEngine.Attributes;
using RenvoVio.Workflow.Api.Models;

namespace RenvoVio.Workflow.Api.Sql.Entities;


[TableName("WorkflowProcessInstanceStatus")]
internal class StatusEntity
{
    public StatusEntity()
    {
    }

    [PrimaryKey]
    public Guid Id { get; set; }

    /// <summary>
    /// Kept as a raw byte and passed to the model without conversion.
    /// </summary>
    public byte Status { get; set; }

    public Guid Lock { get; set; }

    [DataRequired]
    [DataLength(450)]
    public string RuntimeId { get; set; } = null!;

    public DateTime SetTime { get; set; }

    [DataLength(128)]
    public string? TenantId { get; set; }

    public StatusModel ToModel() => new(Id, Status, Lock, RuntimeId, SetTime);
}
