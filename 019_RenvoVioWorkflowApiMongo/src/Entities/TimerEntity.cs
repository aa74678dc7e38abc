/*
 * Holds a process timer document for MongoDB and converts it to the API's TimerModel. Two
 * constructors build a new document from a create request: one takes the timer name as an
 * argument, the other reads it from the request.
 */
using System;
using RenvoVio.Workflow.Api.Models;

namespace RenvoVio.Workflow.Api.Mongo.Entities;

internal class TimerEntity
{
    public TimerEntity() { }

    /// <summary>
    /// The timer id is always drawn here; the process and tenant come from the caller, not the request.
    /// </summary>
    public TimerEntity(Guid processId, string name, TimerCreateRequest request, string? tenantId)
    {
        Id = Guid.NewGuid();
        ProcessId = processId;
        RootProcessId = request.RootProcessId;
        Name = name;
        NextExecutionDateTime = request.NextExecutionDateTime;
        Ignore = request.Ignore;
        TenantId = tenantId;
    }

    /// <summary>
    /// Same as the constructor above, except that the timer name is read from the request instead
    /// of passed in.
    /// </summary>
    public TimerEntity(Guid processId, TimerCreateRequestWithName request, string? tenantId)
    {
        Id = Guid.NewGuid();
        ProcessId = processId;
        RootProcessId = request.RootProcessId;
        Name = request.Name;
        NextExecutionDateTime = request.NextExecutionDateTime;
        Ignore = request.Ignore;
        TenantId = tenantId;
    }

    public Guid Id { get; set; }
    public Guid ProcessId { get; set; }
    public Guid RootProcessId { get; set; }
    public string? Name { get; set; }
    public DateTime NextExecutionDateTime { get; set; }
    public bool Ignore { get; set; }
    public string? TenantId { get; set; }

    /// <summary>
    /// TenantId stays on the document only; the model carries the other six fields.
    /// </summary>
    public TimerModel ToModel()
        => new(Id, ProcessId, RootProcessId, Name, NextExecutionDateTime, Ignore);
}
