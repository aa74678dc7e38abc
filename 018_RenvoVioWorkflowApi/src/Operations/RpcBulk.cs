/*
 * Exposes bulk RPC endpoints over the workflow runtime bound to the current HTTP request. Each
 * endpoint takes a list of process ids, commands or creation parameters plus an optional
 * parallelism limit and hands it to the runtime's bulk API. It then maps every per-key core result
 * into an API model inside a Guid-keyed dictionary. The create and execute-command endpoints first
 * normalize incoming parameter values against the relevant process scheme, so those lookups run
 * before the bulk call starts. Only an unparsable culture turns a request into BadRequest here;
 * the other outcomes are returned inside the Ok dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.DependencyInjection;
using RenvoVio.Workflow.Api.Builder;
using RenvoVio.Workflow.Api.Models;
using CoreWorkflowCommand = RenvoVio.Workflow.Core.Runtime.WorkflowCommand;

namespace RenvoVio.Workflow.Api.Operations;

internal class RpcBulk: IOperationGroup
{
    /// <summary>
    /// The provider is kept instead of the runtime itself, so the runtime is looked up through the
    /// request's HTTP context whenever Runtime is read.
    /// </summary>
    private readonly IServiceProvider _services;
    
    public RpcBulk(IServiceProvider services)
    {
        _services = services;
    }

    /// <summary>
    /// Evaluated on every access, so the create loop resolves the runtime again for each item that
    /// has initial parameters.
    /// </summary>
    private global::RenvoVio.Workflow.Core.Runtime.WorkflowRuntime Runtime => _services.GetHttpContextWorkflowRuntime();
    
    /// <summary>
    /// A null MaxDegreeOfParallelism is passed to the runtime unchanged, leaving the limit to the
    /// bulk API.
    /// </summary>
    public record BulkCreateInstanceRequest(
        List<CreateInstanceParamsItem> CreateInstanceParamsList,
        int? MaxDegreeOfParallelism = null);

    public record CreateInstanceParamsItem(
        string SchemeCode,
        Guid ProcessId,
        string? IdentityId = null,
        string? ImpersonatedIdentityId = null,
        string? CalendarName = null,
        List<ProcessParameter>? InitialProcessParameters = null);

    [Operation("workflow-api.rpc.bulk-create-instance")]
    [PostEndpoint("rpc/bulk-create-instance")]
    [EndpointSummary("Create multiple process instances.")]
    public async Task<Results<Ok<Dictionary<Guid, BulkTaskResult<object>>>, BadRequest<Error>>> BulkCreateInstanceAsync(BulkCreateInstanceRequest request)
    {
        var coreParamsList = new List<global::RenvoVio.Workflow.Core.Runtime.CreateInstanceParams>();
        // The tenant id is normalized once and used both for the scheme lookups and on every
        // CreateInstanceParams, so all items in one request share a tenant.
        var tenantId = Converter.NormalizeTenantId(_services.GetHttpContextWorkflowTenantId());

        foreach (var paramsItem in request.CreateInstanceParamsList)
        {
            // The scheme is fetched only when an item has parameters, and it is fetched once per
            // item with no caching. Two items with the same scheme code therefore cause two
            // lookups, one after another before the bulk call.
            if (paramsItem.InitialProcessParameters is not null && paramsItem.InitialProcessParameters.Count > 0)
            {
                var scheme = await Runtime.Builder.GetProcessSchemeForDesignerAsync(paramsItem.SchemeCode, tenantId).ConfigureAwait(false);
                // NormalizeValue changes the request's own parameter objects in place, which is
                // why it must run before their values are copied into the dictionary below.
                paramsItem.InitialProcessParameters.ForEach(parameter => parameter.NormalizeValue(scheme));
            }

            // Parameters become a Name-to-Value dictionary, so two parameters with the same name
            // make ToDictionary throw. Persist holds only the names whose purpose is Persistence.
            // For example, A (Persistence) and B (any other purpose) give the dictionary {A, B}
            // and Persist [A]. Both stay null when no parameter list was sent.
            coreParamsList.Add(new global::RenvoVio.Workflow.Core.Runtime.CreateInstanceParams(paramsItem.SchemeCode, paramsItem.ProcessId)
            {
                IdentityId = paramsItem.IdentityId,
                ImpersonatedIdentityId = paramsItem.ImpersonatedIdentityId,
                InitialProcessParameters = paramsItem.InitialProcessParameters?.ToDictionary(p => p.Name, p => p.Value!),
                Persist = paramsItem.InitialProcessParameters?
                    .Where(p => p.Purpose == ParameterPurposeWithoutSystem.Persistence)
                    .Select(p => p.Name)
                    .ToList(),
                CalendarName = paramsItem.CalendarName,
                TenantId = tenantId,
            });
        }

        // The bulk task is started here and awaited on the next line; ConfigureAwait(false) avoids
        // resuming on the captured context.
        var result = Runtime.Bulk.CreateInstanceAsync(coreParamsList, maxDegreeOfParallelism: request.MaxDegreeOfParallelism).ConfigureAwait(false);
        // The mapping function ignores the core value and substitutes Converter.EmptyObject, since
        // creation yields no payload worth returning.
        return TypedResults.Ok((await result).ToDictionary(pair => pair.Key, pair => BulkTaskResult<object>.MapFromCoreModel(pair.Value, _ => Converter.EmptyObject)));
    }

    public record BulkGetProcessInstanceRequest(
        List<Guid> ProcessIds,
        int? MaxDegreeOfParallelism = null);

    [Operation("workflow-api.rpc.bulk-get-process-instance")]
    [PostEndpoint("rpc/bulk-get-process-instance")]
    [EndpointSummary("Get multiple process instances with parameters.")]
    public async Task<Results<Ok<Dictionary<Guid, BulkTaskResult<ProcessInstance>>>, BadRequest<Error>>> RpcBulkGetProcessInstance(BulkGetProcessInstanceRequest request)
    {
        var result = Runtime.Bulk.GetProcessInstanceAndFillProcessParametersAsync(request.ProcessIds, maxDegreeOfParallelism: request.MaxDegreeOfParallelism).ConfigureAwait(false);
        // A null core instance maps to null instead of being wrapped in a ProcessInstance.
        return TypedResults.Ok((await result).ToDictionary(pair => pair.Key, pair => BulkTaskResult<ProcessInstance>.MapFromCoreModel(pair.Value, processInstance => processInstance is null ? null : new ProcessInstance(processInstance))));
    }

    public record BulkGetProcessInstancesTreeRequest(
        List<Guid> RootProcessIds,
        int? MaxDegreeOfParallelism = null);

    [Operation("workflow-api.rpc.bulk-get-process-instances-tree")]
    [PostEndpoint("rpc/bulk-get-process-instance-tree")]
    [EndpointSummary("Get multiple root process instances with all subprocesses as trees.")]
    public async Task<Results<Ok<Dictionary<Guid, BulkTaskResult<ProcessInstancesTree>>>, BadRequest<Error>>> RpcBulkGetProcessInstancesTree(BulkGetProcessInstancesTreeRequest request)
    {
        var result = Runtime.Bulk.GetProcessInstancesTreeAsync(request.RootProcessIds, maxDegreeOfParallelism: request.MaxDegreeOfParallelism).ConfigureAwait(false);
        // Trees are converted through ProcessInstancesTree.MapFromCoreModel, and null trees stay
        // null.
        return TypedResults.Ok((await result).ToDictionary(pair => pair.Key, pair => BulkTaskResult<ProcessInstancesTree>.MapFromCoreModel(pair.Value, processInstancesTree => processInstancesTree is null ? null : ProcessInstancesTree.MapFromCoreModel(processInstancesTree))));
    }

    public record BulkGetAvailableCommandsRequest(
        List<Guid> ProcessIds,
        List<string> IdentityIds,
        string? CommandNameFilter = null,
        string? Culture = null,
        bool ConditionCheck = false,
        int? MaxDegreeOfParallelism = null);

    [Operation("workflow-api.rpc.bulk-get-available-commands")]
    [PostEndpoint("rpc/bulk-get-available-commands")]
    [EndpointSummary("Get multiple lists of commands available for current activities and identities.")]
    public async Task<Results<Ok<Dictionary<Guid, BulkTaskResult<List<WorkflowCommand>>>>, BadRequest<Error>>> RpcBulkGetAvailableCommands(BulkGetAvailableCommandsRequest request)
    {
        // The culture is validated before any runtime work, and the rejected text is echoed in the
        // error message.
        if (!Converter.TryParseCulture(request.Culture, out var cultureInfo))
            return TypedResults.BadRequest(Error.BadRequest($"Invalid culture code: '{request.Culture}'"));

        // A null IdentityIds list is replaced with an empty one before it reaches the runtime.
        var result = Runtime.Bulk.GetAvailableCommandsAsync(request.ProcessIds, request.IdentityIds ?? new List<string>(), request.CommandNameFilter, culture: cultureInfo, conditionCheck: request.ConditionCheck, maxDegreeOfParallelism: request.MaxDegreeOfParallelism).ConfigureAwait(false);
        return TypedResults.Ok((await result).ToDictionary(pair => pair.Key, pair => BulkTaskResult<List<WorkflowCommand>>.MapFromCoreModel(pair.Value, commands => commands is null ? null : commands.Select(command => new WorkflowCommand(command)).ToList())));
    }

    public record BulkExecuteCommandRequest(
        List<WorkflowCommand> Commands,
        string IdentityId,
        string ImpersonatedIdentityId,
        bool CheckRestrictions = false,
        int? MaxDegreeOfParallelism = null);

    /// <summary>
    /// Holds the API view of one executed command, with the core process instance wrapped in the
    /// API ProcessInstance model.
    /// </summary>
    public record CommandExecutionResult(
        string CommandName,
        bool WasExecuted,
        ProcessInstance ProcessInstance,
        string? Message);

    [Operation("workflow-api.rpc.bulk-execute-command")]
    [PostEndpoint("rpc/bulk-execute-command")]
    [EndpointSummary("Execute multiple commands with specified identity.")]
    public async Task<Results<Ok<Dictionary<Guid, BulkTaskResult<CommandExecutionResult>>>, BadRequest<Error>>> RpcBulkExecuteCommand(BulkExecuteCommandRequest request)
    {
        // Only commands that carry parameters need normalizing. Each one costs a sequential
        // process-instance load to get its scheme, which runs before the parallel bulk execution.
        foreach (var command in request.Commands.Where(command => command.Parameters is { Count: > 0 }))
        {
            var processInstance = await Runtime.Builder.GetProcessInstanceAsync(command.ProcessId).ConfigureAwait(false);
            command.Parameters!.ForEach(parameter => parameter.NormalizeValue(processInstance.ProcessScheme));
        }
        
        // Commands are converted to core models only after normalization, so the normalized values
        // are the ones executed. The same identity and impersonation apply to every command.
        var result = Runtime.Bulk.ExecuteCommandAsync(request.Commands.Select(command => command.ToCoreModel()), request.IdentityId, request.ImpersonatedIdentityId, request.CheckRestrictions, maxDegreeOfParallelism: request.MaxDegreeOfParallelism).ConfigureAwait(false);
        // Each core execution result is rebuilt field by field into the API record, and a null
        // result stays null.
        return TypedResults.Ok((await result).ToDictionary(pair => pair.Key, pair => BulkTaskResult<CommandExecutionResult>.MapFromCoreModel(pair.Value, commandExecutionResult => commandExecutionResult is null ? null : new CommandExecutionResult(commandExecutionResult.CommandName, commandExecutionResult.WasExecuted, new ProcessInstance(commandExecutionResult.ProcessInstance), commandExecutionResult.Message))));
    }

    public record BulkUpdateSchemeIfObsoleteRequest(
        List<Guid> ProcessIds,
        bool IgnoreAutoSchemeUpdate = false,
        int? MaxDegreeOfParallelism = null);

    [Operation("workflow-api.rpc.bulk-update-scheme-if-obsolete")]
    [PostEndpoint("rpc/bulk-update-scheme-if-obsolete")]
    [EndpointSummary("Update multiple schemes of process instances if they are obsolete.")]
    public async Task<Results<Ok<Dictionary<Guid, BulkTaskResult<object>>>, BadRequest<Error>>> BulkUpdateSchemeIfObsolete(BulkUpdateSchemeIfObsoleteRequest request)
    {
        // IgnoreAutoSchemeUpdate is forwarded as given for every listed process.
        var result = Runtime.Bulk.UpdateSchemeIfObsoleteAsync(request.ProcessIds, request.IgnoreAutoSchemeUpdate, maxDegreeOfParallelism: request.MaxDegreeOfParallelism).ConfigureAwait(false);
        return TypedResults.Ok((await result).ToDictionary(pair => pair.Key, pair => BulkTaskResult<object>.MapFromCoreModel(pair.Value, _ => Converter.EmptyObject)));
    }

    public record BulkDeleteInstanceRequest(
        List<Guid> ProcessIds,
        int? MaxDegreeOfParallelism = null);

    [Operation("workflow-api.rpc.bulk-delete-instance")]
    [PostEndpoint("rpc/bulk-delete-instance")]
    [EndpointSummary("Delete multiple process instances with all their subprocesses.")]
    public async Task<Results<Ok<Dictionary<Guid, BulkTaskResult<object>>>, BadRequest<Error>>> BulkDeleteInstance(BulkDeleteInstanceRequest request)
    {
        var result = Runtime.Bulk.DeleteInstanceAsync(request.ProcessIds, maxDegreeOfParallelism: request.MaxDegreeOfParallelism).ConfigureAwait(false);
        // As with creation, a successful delete carries only Converter.EmptyObject as its value.
        return TypedResults.Ok((await result).ToDictionary(pair => pair.Key, pair => BulkTaskResult<object>.MapFromCoreModel(pair.Value, _ => Converter.EmptyObject)));
    }

    public record BulkIsProcessExistsRequest(
        List<Guid> ProcessIds,
        int? MaxDegreeOfParallelism = null);

    [Operation("workflow-api.rpc.bulk-is-process-exists")]
    [PostEndpoint("rpc/bulk-is-process-exists")]
    [EndpointSummary("Check existence of multiple process instances.")]
    public async Task<Results<Ok<Dictionary<Guid, BulkTaskResult<bool?>>>, BadRequest<Error>>> BulkIsProcessExists(BulkIsProcessExistsRequest request)
    {
        var result = Runtime.Bulk.IsProcessExistsAsync(request.ProcessIds, maxDegreeOfParallelism: request.MaxDegreeOfParallelism).ConfigureAwait(false);
        // The cast to bool? makes the mapping match BulkTaskResult<bool?>.
        return TypedResults.Ok((await result).ToDictionary(pair => pair.Key, pair => BulkTaskResult<bool?>.MapFromCoreModel(pair.Value, b => (bool?)b)));
    }
}
