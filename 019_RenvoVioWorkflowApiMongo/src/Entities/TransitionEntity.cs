/*
 * Maps a MongoDB transition-history document to the API's TransitionModel. Its Guid fields are
 * read through the Standard Guid serializer that MongoConfiguration registers. TenantId is read
 * from the document but is not carried into the model.
 */
using System;
using RenvoVio.Workflow.Api.Models;

namespace RenvoVio.Workflow.Api.Mongo.Entities;

internal class TransitionEntity
{
    public Guid Id { get; set; }
    public Guid ProcessId { get; set; }
    public string? ExecutorIdentityId { get; set; }
    public string? ActorIdentityId { get; set; }
    public string? ExecutorName { get; set; }
    public string? ActorName { get; set; }
    public string FromActivityName { get; set; }
    public string ToActivityName { get; set; }
    public string? ToStateName { get; set; }
    public DateTime TransitionTime { get; set; }
    public string? TransitionClassifier { get; set; }
    public bool IsFinalised { get; set; }
    public string? FromStateName { get; set; }
    public string? TriggerName { get; set; }
    public DateTime? StartTransitionTime { get; set; }
    public long? TransitionDuration { get; set; }
    public string? TenantId { get; set; }

    /// <summary>
    /// Arguments are positional and many are strings, so a reordering that still compiles would
    /// silently swap values such as FromStateName and ToStateName.
    /// </summary>
    public TransitionModel ToModel()
        => new(Id, ProcessId, ExecutorIdentityId, ActorIdentityId, ExecutorName, ActorName, FromActivityName,
            ToActivityName, ToStateName, TransitionTime, TransitionClassifier, IsFinalised, FromStateName, TriggerName,
            StartTransitionTime, TransitionDuration);
}
