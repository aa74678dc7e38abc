/*
 * Maps a process parameter row in WorkflowProcessInstancePersistence to and from ParameterModel.
 * Constructors give each new row a fresh Guid, tie it to the owning process and store the request
 * value as the string from Converter.ToJsonString, and ToModel parses it back.
 */
using System;
using RenvoVio.DataEngine.Attributes;
using RenvoVio.Workflow.Api.Models;

namespace RenvoVio.Workflow.Api.Sql.Entities;

[TableName("WorkflowProcessInstancePersistence")]
internal class ParameterEntity
{
    public ParameterEntity()
    {
    }

    /// <summary>
    /// Name is passed on its own here, while the overload below takes it from the request; TenantId
    /// is optional and defaults to null.
    /// </summary>
    public ParameterEntity(
        Guid processId,
        string name,
        ParameterCreateRequest request,
        string? tenantId = null)
    {
        Id = Guid.NewGuid();
        ProcessId = processId;
        ParameterName = name;
        Value = Converter.ToJsonString(request.Value);
        TenantId = tenantId;
    }

    public ParameterEntity(
        Guid processId,
        ParameterCreateRequestWithName request,
        string? tenantId = null)
    {
        Id = Guid.NewGuid();
        ProcessId = processId;
        ParameterName = request.Name;
        Value = Converter.ToJsonString(request.Value);
        TenantId = tenantId;
    }

    [PrimaryKey]
    public Guid Id { get; set; }

    public Guid ProcessId { get; set; }

    [DataRequired]
    public string ParameterName { get; set; } = null!;

    [DataRequired]
    public string Value { get; set; } = null!;

    [DataLength(128)]
    public string? TenantId { get; set; }

    /// <summary>
    /// TenantId stays on the row and is not passed into the model.
    /// </summary>
    public ParameterModel ToModel()
        => new(Id, ProcessId, ParameterName, Converter.ToSystemTextJsonObject(Value)!);
}
