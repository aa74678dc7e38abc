/*
 * Records for a process parameter and the request shapes that create it, with or without a name,
 * or update it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RenvoVio.Workflow.Api.Models;

internal record ParameterModel(Guid Id, Guid ProcessId, string Name, object? Value);

internal record ParameterCreateRequestWithName(string Name, object? Value);

internal record ParameterCreateRequest(object? Value);

internal record ParameterUpdateRequest(string? Name, object? Value);
