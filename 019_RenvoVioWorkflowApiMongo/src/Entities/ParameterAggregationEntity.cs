/*
 * Carries one parameter joined with its process id and maps it to a model with a default Id, since
 * the document holds none.
 */
using System;
using MongoDB.Bson.Serialization.Attributes;
using RenvoVio.Workflow.Api.Models;

namespace RenvoVio.Workflow.Api.Mongo.Entities;

internal class ParameterAggregationEntity
{
    public Guid ProcessId { get; set; }
    public string ParameterName { get; set; }
    public string? Value { get; set; }

    public ParameterModel ToModel()
        => new(default, ProcessId, ParameterName, Converter.ToSystemTextJsonObject(Value));
}
