/*
 * Maps a row of the WorkflowGlobalParameter table to and from API models. Both constructors build
 * a new row with a fresh Guid from a create request and store the request value as the string
 * returned by Converter.ToJsonString. ToModel turns that string back into an object for
 * GlobalParameterModel.
 */
using System;
using RenvoVio.DataEngine.Attributes;
using RenvoVio.Workflow.Api.Models;

namespace RenvoVio.Workflow.Api.Sql.Entities;


[TableName("WorkflowGlobalParameter")]
internal class GlobalParameterEntity
{
    public GlobalParameterEntity()
    {
    }

    /// <summary>
    /// Type and name come in as separate arguments here, while the overload below reads both from
    /// the request; both give the row a new Id.
    /// </summary>
    public GlobalParameterEntity(
        string type,
        string name,
        GlobalParameterCreateRequest request,
        string? tenantId)
    {
        Id = Guid.NewGuid();
        Type = type;
        Name = name;
        Value = Converter.ToJsonString(request.Value);
        TenantId = tenantId;
    }

    public GlobalParameterEntity(
        GlobalParameterCreateRequestWithTypeName request,
        string? tenantId)
    {
        Id = Guid.NewGuid();
        Type = request.Type;
        Name = request.Name;
        Value = Converter.ToJsonString(request.Value);
        TenantId = tenantId;
    }

    [PrimaryKey]
    public Guid Id { get; set; }

    [DataRequired]
    [DataLength(128)]
    public string Type { get; set; } = null!;

    [DataRequired]
    [DataLength(128)]
    public string Name { get; set; } = null!;

    [DataRequired]
    public string Value { get; set; } = null!;

    [DataLength(128)]
    public string? TenantId { get; set; }

    /// <summary>
    /// The null-forgiving operator assumes the stored Value always converts to a non-null object;
    /// TenantId is carried over as stored.
    /// </summary>
    public GlobalParameterModel ToModel()
        => new(
            Id,
            Type,
            Name,
            Converter.ToSystemTextJsonObject(Value)!,
            TenantId);
}
