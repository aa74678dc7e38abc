/*
 * Stores a global parameter as a MongoDB document, keeping its value as a JSON string and parsing
 * it back into a JSON object when mapped to a model.
 */
using System;
using MongoDB.Bson.Serialization.Attributes;
using RenvoVio.Workflow.Api.Models;
using Converter = RenvoVio.Workflow.Api.Models.Converter;

namespace RenvoVio.Workflow.Api.Mongo.Entities;

internal class GlobalParameterEntity
{
    public GlobalParameterEntity()
    {

    }
    public GlobalParameterEntity(
        string type,
        string name,
        GlobalParameterCreateRequest request,
        string? tenantId)
    {
        // Each entity built from a request gets a fresh random Guid, because neither request
        // constructor takes an identifier from the caller.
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
    public Guid Id { get; set; }
    public string Type { get; set; }
    public string Name { get; set; }
    public string? Value { get; set; }
    public string? TenantId { get; set; }

    /// <summary>
    /// Parses the stored JSON string back into an object for the model.
    /// </summary>
    public GlobalParameterModel ToModel()
        => new(Id, Type, Name, Converter.ToSystemTextJsonObject(Value), TenantId);
}
