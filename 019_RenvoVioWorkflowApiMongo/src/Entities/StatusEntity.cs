using System;
using RenvoVio.Workflow.Api.Models;

namespace RenvoVio.Workflow.Api.Mongo.Entities;

/// <summary>
/// The "Status" sub-document of a process. It holds no id of its own, so callers pass the process id
/// to ToModel.
/// </summary>
internal class StatusEntity
{
    public byte Status { get; set; }
    public Guid Lock { get; set; }
    public string? RuntimeId { get; set; }
    public DateTime SetTime { get; set; }

    public StatusModel ToModel(Guid id)
        => new(id, Status, Lock, RuntimeId, SetTime);
}
