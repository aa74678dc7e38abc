/*
 * Exposes three RPC-style POST operations over the workflow runtime: listing the commands that
 * identities can run on an existing process, executing a command, and listing a scheme's initial
 * commands. Each handler reads the runtime from the current HTTP context through the injected
 * service provider. The two listing handlers parse the culture first and return BadRequest before
 * any runtime call if it is invalid. Runtime commands are wrapped in the API WorkflowCommand model
 * for responses, while execution normalizes parameter values against the process scheme before
 * converting the command to the core model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using RenvoVio.Workflow.Api.Builder;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Core.Runtime;
using Converter = RenvoVio.Workflow.Api.Models.Converter;
using WorkflowCommand = RenvoVio.Workflow.Api.Models.WorkflowCommand;

namespace RenvoVio.Workflow.Api.Operations;

#nullable enable

internal class RpcCommands : IOperationGroup
{
    private readonly IServiceProvider _services;

    public RpcCommands(IServiceProvider services)
    {
        _services = services;
    }

    /// <summary>
    /// Evaluated on every access rather than cached, so the runtime always comes from the HTTP
    /// context that is current when a handler runs.
    /// </summary>
    private WorkflowRuntime Runtime => _services.GetHttpContextWorkflowRuntime();

    [OperationAttribute("workflow-api.rpc.get-available-commands")]
    [PostEndpoint("rpc/get-available-commands")]
    [EndpointSummary("Get the list of commands available for current activity and identities.")]
    public async Task<Results<Ok<GetAvailableCommandsResponse>, BadRequest<Error>>> GetAvailableCommands(GetAvailableCommandsRequest request)
    {
        // An unparseable culture ends the call with a 400 whose message echoes the raw value the
        // client sent.
        if (!Converter.TryParseCulture(request.Culture, out var culture))
        {
            return TypedResults.BadRequest(Error.BadRequest($"Invalid culture code: '{request.Culture}'"));
        }

        // A null IdentityIds list is replaced with an empty one so the runtime never receives
        // null; each returned command is wrapped in the API model and materialized into a list.
        var response = new GetAvailableCommandsResponse((await Runtime.GetAvailableCommandsAsync
            (
                request.ProcessId,
                request.IdentityIds ?? new List<string>(),
                request.CommandNameFilter,
                null, // We do not support sorting for RPC
                culture,
                request.ConditionCheck
            ).ConfigureAwait(false)
        ).Select(command => new WorkflowCommand(command)).ToList());

        return TypedResults.Ok(response);
    }

    [OperationAttribute("workflow-api.rpc.execute-command")]
    [PostEndpoint("rpc/execute-command")]
    [EndpointSummary("Execute command with specified identity.")]
    public async Task<Results<Ok<ExecuteCommandResponse>, BadRequest<Error>>> ExecuteCommand(ExecuteCommandRequest request)
    {
        var parameters = request.Command.Parameters;
        // The pattern skips both a null list and an empty one, so a command with Parameters = []
        // causes no extra process load.
        if (parameters is { Count: > 0 })
        {
            // Normalization requires process scheme and parameter types - load the process instance.
            var processInstance = await Runtime.Builder.GetProcessInstanceAsync(request.Command.ProcessId).ConfigureAwait(false);
            // The null-forgiving operator relies on the check above; normalization runs before
            // ToCoreModel below, so the core command carries the normalized values.
            request.Command.Parameters!.ForEach(parameter => parameter.NormalizeValue(processInstance.ProcessScheme));
        }

        // Passing CancellationToken.None means no request abort token is forwarded to command
        // execution.
        var commandResult = await Runtime.ExecuteCommandAsync
            (
                request.Command.ToCoreModel(),
                request.IdentityId,
                request.ImpersonatedIdentityId,
                CancellationToken.None,
                request.CheckRestrictions
            )
            .ConfigureAwait(false);

        // A result with WasExecuted false is still returned as 200 OK; the runtime's process
        // instance is wrapped in the API model.
        var response = new ExecuteCommandResponse
        (
            commandResult.CommandName,
            commandResult.WasExecuted,
            new ProcessInstance(commandResult.ProcessInstance),
            commandResult.Message
        );

        return TypedResults.Ok(response);
    }

    [OperationAttribute("workflow-api.rpc.get-initial-commands")]
    [PostEndpoint("rpc/get-initial-commands")]
    [EndpointSummary("Get the list of commands available for initial activity and identities.")]
    public async Task<Results<Ok<GetInitialCommandsResponse>, BadRequest<Error>>> GetInitialCommands(GetInitialCommandsRequest request)
    {
        if (!Converter.TryParseCulture(request.Culture, out var culture))
        {
            return TypedResults.BadRequest(Error.BadRequest($"Invalid culture code: '{request.Culture}'"));
        }

        // The tenant comes from the HTTP context, not the request body, and is normalized before
        // it scopes the initial-command lookup.
        var parameters = new GetInitialCommandsParams(request.SchemeCode)
        {
            TenantId = _services.GetHttpContextWorkflowTenantId().NormalizeTenantId(),
            CommandNameFilter = request.CommandNameFilter,
            Culture = culture
        };

        var response = new GetInitialCommandsResponse((await Runtime.GetInitialCommandsAsync(parameters).ConfigureAwait(false)).Select(command => new WorkflowCommand(command)).ToList());
        return TypedResults.Ok(response);
    }

    #region Request and response schemas

    /// <summary>
    /// Omitted optional fields default to no name filter, no culture and ConditionCheck false;
    /// IdentityIds is declared non-nullable, but the handler still guards against null.
    /// </summary>
    public record GetAvailableCommandsRequest(Guid ProcessId, List<string> IdentityIds, string? CommandNameFilter = null, string? Culture = null, bool ConditionCheck = false);
    public record GetAvailableCommandsResponse(List<WorkflowCommand> AvailableCommands);
    public record ExecuteCommandRequest(WorkflowCommand Command, string? IdentityId = null, string? ImpersonatedIdentityId = null, bool CheckRestrictions = false);
    public record ExecuteCommandResponse(string CommandName, bool WasExecuted, ProcessInstance ProcessInstance, string Message);
    public record GetInitialCommandsRequest(string SchemeCode, string? CommandNameFilter = null, string? Culture = null);
    public record GetInitialCommandsResponse(List<WorkflowCommand> InitialCommands);

    #endregion
}
