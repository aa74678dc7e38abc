/*
 * Positional record holding one transition of a process between two activities, with optional
 * executor and actor identities, state names, trigger, classifier, finalisation flag and timing.
 */
using System;

namespace RenvoVio.Workflow.Api.Models;

internal record TransitionModel
(
    Guid Id,
    Guid ProcessId,
    string? ExecutorIdentityId,
    string? ActorIdentityId,
    string? ExecutorName,
    string? ActorName,
    string FromActivityName,
    string ToActivityName,
    string? ToStateName,
    DateTime TransitionTime,
    string? TransitionClassifier,
    bool IsFinalised,
    string? FromStateName,
    string? TriggerName,
    DateTime? StartTransitionTime,
    long? TransitionDuration
);
