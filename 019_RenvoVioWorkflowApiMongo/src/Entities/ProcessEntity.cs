using System;
using System.Collections.Generic;
using RenvoVio.Workflow.Api.Models;

namespace RenvoVio.Workflow.Api.Mongo.Entities;

/// <summary>
/// A WorkflowProcessInstance document as the engine writes it: the process fields with its status
/// and its persisted parameters embedded. Parameter changes write the whole document back, so every
/// field of the document is mapped here.
/// </summary>
internal class ProcessEntity
{
    public Guid Id { get; set; }
    public string StateName { get; set; }
    public string ActivityName { get; set; }
    public Guid? SchemeId { get; set; }
    public string PreviousState { get; set; }
    public string PreviousStateForDirect { get; set; }
    public string PreviousStateForReverse { get; set; }
    public string PreviousActivity { get; set; }
    public string PreviousActivityForDirect { get; set; }
    public string PreviousActivityForReverse { get; set; }
    public Guid? ParentProcessId { get; set; }
    public Guid RootProcessId { get; set; }
    public string StartingTransition { get; set; }
    public string SubprocessName { get; set; }
    public DateTime CreationDate { get; set; }
    public DateTime? LastTransitionDate { get; set; }
    public string CalendarName { get; set; }
    public string? TenantId { get; set; }

    /// <summary>
    /// Null until the engine first sets a status.
    /// </summary>
    public StatusEntity? Status { get; set; }

    public List<ParameterEntity> Persistence { get; set; } = new();

    public ProcessModel ToModel()
        => new(Id, StateName, ActivityName, SchemeId, PreviousState, PreviousStateForDirect, PreviousStateForReverse,
            PreviousActivity, PreviousActivityForDirect, PreviousActivityForReverse, ParentProcessId, RootProcessId,
            TenantId, StartingTransition, SubprocessName, CreationDate, LastTransitionDate, CalendarName);
}
