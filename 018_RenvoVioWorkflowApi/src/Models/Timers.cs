/*
 * Records for workflow timers: one read model, two create requests and one update request; neither
 * create request carries Id or ProcessId.
 */
namespace RenvoVio.Workflow.Api.Models;

internal record TimerModel(Guid Id, Guid ProcessId, Guid RootProcessId, string? Name, DateTime NextExecutionDateTime, bool Ignore);

internal record TimerCreateRequestWithName(string? Name, Guid RootProcessId, DateTime NextExecutionDateTime, bool Ignore);

internal record TimerCreateRequest(Guid RootProcessId, DateTime NextExecutionDateTime, bool Ignore);

/// <summary>
/// Unlike the create requests, every field here is nullable.
/// </summary>
internal record TimerUpdateRequest(string? Name, DateTime? NextExecutionDateTime, bool? Ignore);
