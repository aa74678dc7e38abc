/*
 * Serves the RPC endpoints that read or move a workflow process instance's state or activity. Each
 * handler takes a request record and resolves the workflow runtime of the current request's
 * tenant. It then calls one runtime method and wraps the result in a typed 200 response, or
 * returns a 400 when a culture code does not parse. The set handlers first load the process
 * instance through the runtime's builder, so names and parameters are resolved against that
 * instance's scheme. The records at the end are the bodies these handlers bind and return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using RenvoVio.Workflow.Api.Builder;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Core.Runtime;
using Converter = RenvoVio.Workflow.Api.Models.Converter;
using WorkflowState = RenvoVio.Workflow.Api.Models.WorkflowState;

namespace RenvoVio.Workflow.Api.Operations;

#nullable enable

/// <summary>
/// As an IOperationGroup, each public method carrying [Operation] becomes an endpoint.
/// OperationProvider creates one instance with the root service provider and binds every handler to
/// it, so this class keeps no per-request state.
/// </summary>
internal class RpcState : IOperationGroup
{
    /// <summary>
    /// Root service provider from construction; per-request data is reached only through the
    /// HttpContext-based extension methods, never stored here.
    /// </summary>
    private readonly IServiceProvider _services;

    /// <summary>
    /// These four success bodies are records with no members, so one static instance of each serves
    /// every call.
    /// </summary>
    private static SetStateWithoutExecutionResponse SetStateWithoutExecutionResponseInstance { get; } = new();

    private static SetStateWithExecutionResponse SetStateWithExecutionResponseInstance { get; } = new();

    private static SetActivityWithoutExecutionResponse SetActivityWithoutExecutionResponseInstance { get; } = new();

    private static SetActivityWithExecutionResponse SetActivityWithExecutionResponseInstance { get; } = new();

    public RpcState(IServiceProvider services)
    {
        _services = services;
    }

    /// <summary>
    /// Resolved again on every access instead of cached, because the one shared instance serves
    /// requests of different tenants; a handler that reads Runtime twice resolves it twice.
    /// </summary>
    private WorkflowRuntime Runtime => _services.GetHttpContextWorkflowRuntime();

    [Operation("workflow-api.rpc.get-available-states-to-set")]
    [PostEndpoint("rpc/get-available-states-to-set")]
    [EndpointSummary("Get the list of states the process instance can be set to.")]
    public async Task<Results<Ok<GetAvailableStatesToSetResponse>, BadRequest<Error>>> GetAvailableStatesToSet(GetAvailableStatesToSetRequest request)
    {
        // An unparseable culture code is answered with 400 before the runtime is touched; on
        // success the parsed culture goes to the runtime call.
        if (!Converter.TryParseCulture(request.Culture, out var culture))
        {
            return TypedResults.BadRequest(Error.BadRequest($"Invalid culture code: '{request.Culture}'"));
        }

        // Each core state is mapped to the API model in the order the runtime returns them.
        var states = await Runtime.GetAvailableStatesToSetAsync(request.ProcessId, culture).ConfigureAwait(false);
        return TypedResults.Ok(new GetAvailableStatesToSetResponse(states.Select(WorkflowState.MapFromCoreModel).ToList()));
    }

    [Operation("workflow-api.rpc.get-available-states-to-set-by-scheme-code")]
    [PostEndpoint("rpc/get-available-states-to-set-by-scheme-code")]
    [EndpointSummary("Get the list of states that can be set in the processes of the scheme.")]
    public async Task<Results<Ok<GetAvailableStatesToSetBySchemeCodeResponse>, BadRequest<Error>>> GetAvailableStatesToSetBySchemeCode(GetAvailableStatesToSetBySchemeCodeRequest request)
    {
        if (!Converter.TryParseCulture(request.Culture, out var culture))
        {
            return TypedResults.BadRequest(Error.BadRequest($"Invalid culture code: '{request.Culture}'"));
        }

        // The scheme-code overload takes a tenant id explicitly, so the current request's tenant
        // id is normalized and passed; the process-id overload above takes none.
        var tenantId = _services.GetHttpContextWorkflowTenantId().NormalizeTenantId();
        var states = await Runtime.GetAvailableStatesToSetAsync(request.SchemeCode, culture, tenantId).ConfigureAwait(false);
        return TypedResults.Ok(new GetAvailableStatesToSetBySchemeCodeResponse(states.Select(WorkflowState.MapFromCoreModel).ToList()));
    }

    [Operation("workflow-api.rpc.set-state-without-execution")]
    [PostEndpoint("rpc/set-state-without-execution")]
    [EndpointSummary("Set the state of the process instance without executing the activity.")]
    public async Task<Results<Ok<SetStateWithoutExecutionResponse>, BadRequest<Error>>> SetStateWithoutExecution(SetStateWithoutExecutionRequest request)
    {
        // The instance is loaded first, and the state name is handed to the runtime unchecked
        // here.
        var processInstance = await Runtime.Builder.GetProcessInstanceAsync(request.ProcessId).ConfigureAwait(false);
        await Runtime.SetStateWithoutExecutionAsync(request.StateName, processInstance).ConfigureAwait(false);
        return TypedResults.Ok(SetStateWithoutExecutionResponseInstance);
    }

    [Operation("workflow-api.rpc.set-state-with-execution")]
    [PostEndpoint("rpc/set-state-with-execution")]
    [EndpointSummary("Set the state of the process instance and execute the activity.")]
    public async Task<Results<Ok<SetStateWithExecutionResponse>, BadRequest<Error>>> SetStateWithExecution(SetStateWithExecutionRequest request)
    {
        // Parameters are normalized in place against the loaded instance's scheme, which is why
        // loading must come before this step.
        var processInstance = await Runtime.Builder.GetProcessInstanceAsync(request.ProcessId).ConfigureAwait(false);
        request.Parameters?.ForEach(parameter => parameter.NormalizeValue(processInstance.ProcessScheme));
        // When Parameters is null, the null-forgiving operator passes null on to the runtime; two
        // parameters with the same Name make ToDictionary throw ArgumentException before the
        // runtime is called.
        await Runtime.SetStateWithExecutionAsync(request.IdentityId, request.ImpersonatedIdentityId, request.Parameters?.ToDictionary(p => p.Name, p => p.Value)!,
            request.StateName, processInstance).ConfigureAwait(false);
        return TypedResults.Ok(SetStateWithExecutionResponseInstance);
    }

    [Operation("workflow-api.rpc.set-activity-without-execution")]
    [PostEndpoint("rpc/set-activity-without-execution")]
    [EndpointSummary("Set the activity of the process instance without executing it.")]
    public async Task<Results<Ok<SetActivityWithoutExecutionResponse>, BadRequest<Error>>> SetActivityWithoutExecution(SetActivityWithoutExecutionRequest request)
    {
        var processInstance = await Runtime.Builder.GetProcessInstanceAsync(request.ProcessId).ConfigureAwait(false);
        // The activity is looked up by name in the instance's own scheme, so the name must belong
        // to that scheme.
        await Runtime.SetActivityWithoutExecutionAsync(processInstance.ProcessScheme.FindActivity(request.ActivityName), processInstance).ConfigureAwait(false);
        return TypedResults.Ok(SetActivityWithoutExecutionResponseInstance);
    }

    [Operation("workflow-api.rpc.set-activity-with-execution")]
    [PostEndpoint("rpc/set-activity-with-execution")]
    [EndpointSummary("Set the activity of the process instance and execute it.")]
    public async Task<Results<Ok<SetActivityWithExecutionResponse>, BadRequest<Error>>> SetActivityWithExecution(SetActivityWithExecutionRequest request)
    {
        var processInstance = await Runtime.Builder.GetProcessInstanceAsync(request.ProcessId).ConfigureAwait(false);
        // Same normalization and dictionary building as SetStateWithExecution, except that an
        // activity found in the scheme replaces the state name.
        request.Parameters?.ForEach(parameter => parameter.NormalizeValue(processInstance.ProcessScheme));
        await Runtime.SetActivityWithExecutionAsync(request.IdentityId, request.ImpersonatedIdentityId, request.Parameters?.ToDictionary(p => p.Name, p => p.Value)!,
            processInstance.ProcessScheme.FindActivity(request.ActivityName), processInstance).ConfigureAwait(false);
        return TypedResults.Ok(SetActivityWithExecutionResponseInstance);
    }

    [Operation("workflow-api.rpc.resume")]
    [PostEndpoint("rpc/resume")]
    [EndpointSummary("Resume the process instance: run the automatic transitions from the activity, the current one by default.")]
    public async Task<Results<Ok<ResumeResponse>, BadRequest<Error>>> Resume(ResumeRequest request)
    {
        // A null ActivityName is passed through unchanged; the runtime's boolean goes back as
        // WasExecuted.
        var wasExecuted = await Runtime.ResumeAsync(request.ProcessId, request.ActivityName).ConfigureAwait(false);
        return TypedResults.Ok(new ResumeResponse(wasExecuted));
    }

    [Operation("workflow-api.rpc.get-current-state-name")]
    [PostEndpoint("rpc/get-current-state-name")]
    [EndpointSummary("Get the name of the current state of the process instance.")]
    public async Task<Results<Ok<GetCurrentStateNameResponse>, BadRequest<Error>>> GetCurrentStateName(GetCurrentStateNameRequest request)
    {
        // The name is returned exactly as the runtime gives it, null included, which the nullable
        // StateName allows.
        return TypedResults.Ok(new GetCurrentStateNameResponse(await Runtime.GetCurrentStateNameAsync(request.ProcessId).ConfigureAwait(false)));
    }

    [Operation("workflow-api.rpc.get-current-activity-name")]
    [PostEndpoint("rpc/get-current-activity-name")]
    [EndpointSummary("Get the name of the current activity of the process instance.")]
    public async Task<Results<Ok<GetCurrentActivityNameResponse>, BadRequest<Error>>> GetCurrentActivityName(GetCurrentActivityNameRequest request)
    {
        return TypedResults.Ok(new GetCurrentActivityNameResponse(await Runtime.GetCurrentActivityNameAsync(request.ProcessId).ConfigureAwait(false)));
    }

    [Operation("workflow-api.rpc.get-current-state")]
    [PostEndpoint("rpc/get-current-state")]
    [EndpointSummary("Get the current state of the process instance.")]
    public async Task<Results<Ok<GetCurrentStateResponse>, BadRequest<Error>>> GetCurrentState(GetCurrentStateRequest request)
    {
        if (!Converter.TryParseCulture(request.Culture, out var culture))
        {
            return TypedResults.BadRequest(Error.BadRequest($"Invalid culture code: '{request.Culture}'"));
        }

        var state = await Runtime.GetCurrentStateAsync(request.ProcessId, culture).ConfigureAwait(false);
        // A null state from the runtime still gives a 200, with State set to null.
        return TypedResults.Ok(new GetCurrentStateResponse(state == null ? null : WorkflowState.MapFromCoreModel(state)));
    }

    [Operation("workflow-api.rpc.get-initial-state")]
    [PostEndpoint("rpc/get-initial-state")]
    [EndpointSummary("Get the initial state of the scheme.")]
    public async Task<Results<Ok<GetInitialStateResponse>, BadRequest<Error>>> GetInitialState(GetInitialStateRequest request)
    {
        if (!Converter.TryParseCulture(request.Culture, out var culture))
        {
            return TypedResults.BadRequest(Error.BadRequest($"Invalid culture code: '{request.Culture}'"));
        }

        var tenantId = _services.GetHttpContextWorkflowTenantId().NormalizeTenantId();
        // Looked up by scheme code and normalized tenant id, like the scheme-code list above.
        var state = await Runtime.GetInitialStateAsync(request.SchemeCode, culture, tenantId).ConfigureAwait(false);
        return TypedResults.Ok(new GetInitialStateResponse(WorkflowState.MapFromCoreModel(state)));
    }

    #region Request and response schemas

    /// <summary>
    /// Request bodies bound by the POST endpoints; Culture, IdentityId, ImpersonatedIdentityId,
    /// Parameters and the Resume ActivityName are optional and default to null.
    /// </summary>
    public record GetAvailableStatesToSetRequest(Guid ProcessId, string? Culture = null);
    public record GetAvailableStatesToSetResponse(List<WorkflowState> AvailableStates);
    public record GetAvailableStatesToSetBySchemeCodeRequest(string SchemeCode, string? Culture = null);
    public record GetAvailableStatesToSetBySchemeCodeResponse(List<WorkflowState> AvailableStates);
    public record SetStateWithoutExecutionRequest(Guid ProcessId, string StateName);
    /// <summary>
    /// Member-less responses: success is told by the 200 status alone.
    /// </summary>
    public record SetStateWithoutExecutionResponse;
    public record SetStateWithExecutionRequest(Guid ProcessId, string StateName, string? IdentityId = null, string? ImpersonatedIdentityId = null, List<ProcessParameter>? Parameters = null);
    public record SetStateWithExecutionResponse;
    public record SetActivityWithoutExecutionRequest(Guid ProcessId, string ActivityName);
    public record SetActivityWithoutExecutionResponse;
    public record SetActivityWithExecutionRequest(Guid ProcessId, string ActivityName, string? IdentityId = null, string? ImpersonatedIdentityId = null, List<ProcessParameter>? Parameters = null);
    public record SetActivityWithExecutionResponse;
    public record ResumeRequest(Guid ProcessId, string? ActivityName = null);
    public record ResumeResponse(bool WasExecuted);
    public record GetCurrentStateNameRequest(Guid ProcessId);
    public record GetCurrentStateNameResponse(string? StateName);
    public record GetCurrentActivityNameRequest(Guid ProcessId);
    public record GetCurrentActivityNameResponse(string? ActivityName);
    public record GetCurrentStateRequest(Guid ProcessId, string? Culture = null);
    public record GetCurrentStateResponse(WorkflowState? State);
    public record GetInitialStateRequest(string SchemeCode, string? Culture = null);
    public record GetInitialStateResponse(WorkflowState State);

    #endregion
}
