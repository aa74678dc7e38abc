/*
 * Holds one process parameter's name and its value as a JSON string, with no process link of its
 * own; ToModel takes the process id from the caller and leaves the model Id at default.
 */
using RenvoVio.Workflow.Api.Models;

namespace RenvoVio.Workflow.Api.Mongo.Entities;

using System;
using global::MongoDB.Bson.Serialization.Attributes;

internal class ParameterEntity
{
    public ParameterEntity() { }
    public ParameterEntity(string name, ParameterCreateRequest request)
    {
        ParameterName = name;
        // The request value is kept as a JSON string and is parsed back only in ToModel.
        Value = Converter.ToJsonString(request.Value);
    }

    public ParameterEntity(ParameterCreateRequestWithName request)
    {
        ParameterName = request.Name;
        Value = Converter.ToJsonString(request.Value);
    }

    public string ParameterName { get; set; }
    public string? Value { get; set; }

    public ParameterModel ToModel(Guid processId)
        => new(default, processId, ParameterName, Converter.ToSystemTextJsonObject(Value));
}
