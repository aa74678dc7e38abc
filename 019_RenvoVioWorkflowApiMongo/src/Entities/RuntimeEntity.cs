using System;
using MongoDB.Bson.Serialization.Attributes;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Api.Mongo.Entities;

/// <summary>
/// A runtime record. Runtimes are shared by all tenants, so it has no TenantId; the engine keys it
/// by the runtime id and stores the status as a number.
/// </summary>
internal class RuntimeEntity
{
    [BsonId]
    public string RuntimeId { get; set; }
    public Guid Lock { get; set; }
    public short Status { get; set; }
    public string RestorerId { get; set; }
    public DateTime? NextTimerTime { get; set; }
    public DateTime? NextServiceTimerTime { get; set; }
    public DateTime? LastAliveSignal { get; set; }

    public RuntimeModel ToModel()
        => new(RuntimeId, Lock, (RuntimeStatus)Status, RestorerId, NextTimerTime, NextServiceTimerTime, LastAliveSignal);
}
