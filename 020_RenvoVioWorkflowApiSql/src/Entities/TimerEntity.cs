/*
 * Maps a WorkflowProcessTimer row to and from TimerModel. Constructors create a row with a fresh
 * Guid for a given process from a create request, Update applies a partial change in place to a
 * loaded row, and ToModel returns the current values without TenantId.
 */
using System;
using RenvoVio.DataEngine.Attributes;
using RenvoVio.Workflow.Api.Models;

namespace RenvoVio.Workflow.Api.Sql.Entities;

[TableName("WorkflowProcessTimer")]
internal class TimerEntity
{
    public TimerEntity()
    {
    }

    /// <summary>
    /// Name comes from its own argument here, while the overload below reads it from the request;
    /// TenantId is optional and defaults to null.
    /// </summary>
    public TimerEntity(
        Guid processId,
        string name,
        TimerCreateRequest request,
        string? tenantId = null)
    {
        Id = Guid.NewGuid();
        ProcessId = processId;
        RootProcessId = request.RootProcessId;
        Name = name;
        NextExecutionDateTime = request.NextExecutionDateTime;
        Ignore = request.Ignore;
        TenantId = tenantId;
    }

    public TimerEntity(
        Guid processId,
        TimerCreateRequestWithName request,
        string? tenantId = null)
    {
        Id = Guid.NewGuid();
        ProcessId = processId;
        RootProcessId = request.RootProcessId;
        Name = request.Name;
        NextExecutionDateTime = request.NextExecutionDateTime;
        Ignore = request.Ignore;
        TenantId = tenantId;
    }

    [PrimaryKey]
    public Guid Id { get; set; }

    public Guid ProcessId { get; set; }

    public Guid RootProcessId { get; set; }

    [DataRequired]
    public string Name { get; set; } = null!;

    public DateTime NextExecutionDateTime { get; set; }

    public bool Ignore { get; set; }

    [DataLength(128)]
    public string? TenantId { get; set; }

    /// <summary>
    /// Only supplied fields change: a null, empty or whitespace Name keeps the old name, and a null
    /// NextExecutionDateTime or Ignore keeps the stored value. For example, a request carrying only
    /// Ignore = true leaves Name and the execution time as they were. Id, ProcessId, RootProcessId
    /// and TenantId are never touched here.
    /// </summary>
    public void Update(TimerUpdateRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.Name))
            Name = request.Name;

        if (request.NextExecutionDateTime.HasValue)
            NextExecutionDateTime = request.NextExecutionDateTime.Value;

        if (request.Ignore.HasValue)
            Ignore = request.Ignore.Value;
    }

    public TimerModel ToModel()
        => new(Id, ProcessId, RootProcessId, Name, NextExecutionDateTime, Ignore);
}
