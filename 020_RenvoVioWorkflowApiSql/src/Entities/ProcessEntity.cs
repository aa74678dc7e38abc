/*
 * Maps a WorkflowProcessInstance row to ProcessModel. Unlike the transition and approval entities,
 * this one carries TenantId into the model, and every other column passes through unchanged.
 */
using System;
using RenvoVio.DataEngine.Attributes;
using RenvoVio.Workflow.Api.Models;

namespace RenvoVio.Workflow.Api.Sql.Entities;

[TableName("WorkflowProcessInstance")]
internal class ProcessEntity
{
    [PrimaryKey]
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

    /// <summary>
    /// RootProcessId is always set, while ParentProcessId is null for a process that has no parent.
    /// </summary>
    public Guid RootProcessId { get; set; }

    public string StartingTransition { get; set; }

    public string SubprocessName { get; set; }

    public DateTime CreationDate { get; set; }

    public DateTime? LastTransitionDate { get; set; }

    public string CalendarName { get; set; }

    [DataLength(128)]
    public string? TenantId { get; set; }

    /// <summary>
    /// The model's argument order differs from the declaration order: TenantId comes right after
    /// RootProcessId, before StartingTransition. Match the constructor's order, not this class's,
    /// when adding a column.
    /// </summary>
    public ProcessModel ToModel()
        => new(Id, StateName, ActivityName, SchemeId, PreviousState, PreviousStateForDirect, PreviousStateForReverse,
            PreviousActivity, PreviousActivityForDirect, PreviousActivityForReverse, ParentProcessId, RootProcessId,
            TenantId, StartingTransition, SubprocessName, CreationDate, LastTransitionDate, CalendarName);
}
