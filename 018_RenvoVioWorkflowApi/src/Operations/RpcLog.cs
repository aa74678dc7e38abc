/*
 * Exposes six POST endpoints that pass log messages to the workflow runtime at debug, info and
 * error level, each in a plain and an if-logger-exists variant. Every handler takes the same path:
 * it turns the request's optional parameter map into a map of strings, calls the matching runtime
 * method once, then replies with an empty Ok record. The runtime is obtained through the injected
 * service provider, and the handlers share only the static reply objects.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using RenvoVio.Workflow.Api.Builder;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Core.Runtime;

#nullable enable

namespace RenvoVio.Workflow.Api.Operations;

/// <summary>
/// The primary-constructor service provider is the only instance state, and it is used solely to
/// reach the runtime.
/// </summary>
internal class RpcLog(IServiceProvider services) : IOperationGroup
{
  /// <summary>
  /// Because this property is expression-bodied, the runtime is looked up again on every read
  /// rather than cached; each handler reads it exactly once per call.
  /// </summary>
  private WorkflowRuntime Runtime => services.GetHttpContextWorkflowRuntime();

  [Operation("workflow-api.rpc.log-debug")]
  [PostEndpoint("rpc/log-debug")]
  [EndpointSummary("Logs a debug message with parameters.")]
  public Task<Results<Ok<LogDebugResponse>, BadRequest<Error>>> LogDebug(LogDebugRequest request)
  {
    Dictionary<string, object>? parameters = request.Parameters;
    // A null parameter map becomes an empty dictionary, so the runtime never receives null here;
    // otherwise each key is kept and each value is converted with ToJsonString. The source is a
    // Dictionary, so its keys are already unique and ToDictionary meets no duplicate. Example: a
    // map with two entries yields two string entries under the same two keys.
    Dictionary<string, string> normalized = parameters?.ToDictionary(p => p.Key, p => p.Value.ToJsonString()) ?? [];

    // This runs synchronously before the reply is built, so Ok is returned only after the runtime
    // call completes, and an exception from it leaves the method instead.
    Runtime.LogDebug(request.Message, normalized);
    // Nothing is awaited, so the reply is wrapped in an already completed task.
    return Task.FromResult<Results<Ok<LogDebugResponse>, BadRequest<Error>>>(TypedResults.Ok(LogDebugResponseInstance));
  }

  [Operation("workflow-api.rpc.log-debug-if-logger-exists")]
  [PostEndpoint("rpc/log-debug-if-logger-exists")]
  [EndpointSummary("Logs a debug message with parameters if the logger exists.")]
  public Task<Results<Ok<LogDebugIfLoggerExistsResponse>, BadRequest<Error>>> LogDebugIfLoggerExists(LogDebugIfLoggerExistsRequest request)
  {
    Dictionary<string, object>? parameters = request.Parameters;
    Dictionary<string, string> normalized = parameters?.ToDictionary(p => p.Key, p => p.Value.ToJsonString()) ?? [];

    // Only the runtime method differs from LogDebug; how a missing logger is handled is decided
    // inside the runtime.
    Runtime.LogDebugIfLoggerExists(request.Message, normalized);
    return Task.FromResult<Results<Ok<LogDebugIfLoggerExistsResponse>, BadRequest<Error>>>(TypedResults.Ok(LogDebugIfLoggerExistsResponseInstance));
  }

  [Operation("workflow-api.rpc.log-info")]
  [PostEndpoint("rpc/log-info")]
  [EndpointSummary("Logs an info message with parameters.")]
  public Task<Results<Ok<LogInfoResponse>, BadRequest<Error>>> LogInfo(LogInfoRequest request)
  {
    Dictionary<string, object>? parameters = request.Parameters;
    Dictionary<string, string> normalized = parameters?.ToDictionary(p => p.Key, p => p.Value.ToJsonString()) ?? [];

    // Same normalization and call pattern as LogDebug, at info level.
    Runtime.LogInfo(request.Message, normalized);
    return Task.FromResult<Results<Ok<LogInfoResponse>, BadRequest<Error>>>(TypedResults.Ok(LogInfoResponseInstance));
  }

  [Operation("workflow-api.rpc.log-info-if-logger-exists")]
  [PostEndpoint("rpc/log-info-if-logger-exists")]
  [EndpointSummary("Logs an info message with parameters if the logger exists.")]
  public Task<Results<Ok<LogInfoIfLoggerExistsResponse>, BadRequest<Error>>> LogInfoIfLoggerExists(LogInfoIfLoggerExistsRequest request)
  {
    Dictionary<string, object>? parameters = request.Parameters;
    Dictionary<string, string> normalized = parameters?.ToDictionary(p => p.Key, p => p.Value.ToJsonString()) ?? [];

    Runtime.LogInfoIfLoggerExists(request.Message, normalized);
    return Task.FromResult<Results<Ok<LogInfoIfLoggerExistsResponse>, BadRequest<Error>>>(TypedResults.Ok(LogInfoIfLoggerExistsResponseInstance));
  }

  [Operation("workflow-api.rpc.log-error")]
  [PostEndpoint("rpc/log-error")]
  [EndpointSummary("Logs an error message with parameters.")]
  public Task<Results<Ok<LogErrorResponse>, BadRequest<Error>>> LogError(LogErrorRequest request)
  {
    Dictionary<string, object>? parameters = request.Parameters;
    Dictionary<string, string> normalized = parameters?.ToDictionary(p => p.Key, p => p.Value.ToJsonString()) ?? [];

    // Same normalization and call pattern as LogDebug, at error level.
    Runtime.LogError(request.Message, normalized);
    return Task.FromResult<Results<Ok<LogErrorResponse>, BadRequest<Error>>>(TypedResults.Ok(LogErrorResponseInstance));
  }

  [Operation("workflow-api.rpc.log-error-if-logger-exists")]
  [PostEndpoint("rpc/log-error-if-logger-exists")]
  [EndpointSummary("Logs an error message with parameters if the logger exists.")]
  public Task<Results<Ok<LogErrorIfLoggerExistsResponse>, BadRequest<Error>>> LogErrorIfLoggerExists(LogErrorIfLoggerExistsRequest request)
  {
    Dictionary<string, object>? parameters = request.Parameters;
    Dictionary<string, string> normalized = parameters?.ToDictionary(p => p.Key, p => p.Value.ToJsonString()) ?? [];

    Runtime.LogErrorIfLoggerExists(request.Message, normalized);
    return Task.FromResult<Results<Ok<LogErrorIfLoggerExistsResponse>, BadRequest<Error>>>(TypedResults.Ok(LogErrorIfLoggerExistsResponseInstance));
  }

  /// <summary>
  /// The response records have no members, so a single static instance of each type is created once
  /// and reused for every successful reply.
  /// </summary>
  private static LogDebugResponse LogDebugResponseInstance { get; } = new LogDebugResponse();
  private static LogDebugIfLoggerExistsResponse LogDebugIfLoggerExistsResponseInstance { get; } = new LogDebugIfLoggerExistsResponse();
  private static LogInfoResponse LogInfoResponseInstance { get; } = new LogInfoResponse();
  private static LogInfoIfLoggerExistsResponse LogInfoIfLoggerExistsResponseInstance { get; } = new LogInfoIfLoggerExistsResponse();
  private static LogErrorResponse LogErrorResponseInstance { get; } = new LogErrorResponse();
  private static LogErrorIfLoggerExistsResponse LogErrorIfLoggerExistsResponseInstance { get; } = new LogErrorIfLoggerExistsResponse();

  /// <summary>
  /// Each request pairs a message with an optional map whose values may be any object; the handler
  /// converts those values to strings before logging.
  /// </summary>
  public record LogDebugRequest(
    string Message,
    Dictionary<string, object>? Parameters);

  /// <summary>
  /// This record has no members; it only signals that the call succeeded.
  /// </summary>
  public record LogDebugResponse;

  public record LogDebugIfLoggerExistsRequest(
    string Message,
    Dictionary<string, object>? Parameters);

  public record LogDebugIfLoggerExistsResponse;

  public record LogInfoRequest(
    string Message,
    Dictionary<string, object>? Parameters);

  public record LogInfoResponse;

  public record LogInfoIfLoggerExistsRequest(
    string Message,
    Dictionary<string, object>? Parameters);

  public record LogInfoIfLoggerExistsResponse;

  public record LogErrorRequest(
    string Message,
    Dictionary<string, object>? Parameters);

  public record LogErrorResponse;

  public record LogErrorIfLoggerExistsRequest(
    string Message,
    Dictionary<string, object>? Parameters);

  public record LogErrorIfLoggerExistsResponse;
}
