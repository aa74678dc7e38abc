/*
 * Exposes four POST RPC endpoints over the workflow runtime: listing scheme codes, marking a
 * scheme code obsolete, updating one process's scheme if it is obsolete, and reading one process's
 * scheme. Each endpoint takes the runtime from the current request's HttpContext through the
 * injected service provider. The code-listing and obsolete-marking endpoints also read and
 * normalize a tenant id from that context and pass it to the runtime.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using RenvoVio.Workflow.Api.Builder;
using RenvoVio.Workflow.Api.Models;

namespace RenvoVio.Workflow.Api.Operations;

internal class RpcScheme : IOperationGroup
{
    /// <summary>
    /// When Tags is null, no tag filter is applied to the scheme codes.
    /// </summary>
    public record GetSchemeCodesRequest(List<string>? Tags = null);

    public record GetSchemeCodesResponse(List<string> SchemeCodes);

    public record SetSchemeIsObsoleteRequest(string SchemeCode);

    public record SetSchemeIsObsoleteResponse;

    public record UpdateSchemeIfObsoleteRequest(Guid ProcessId, bool IgnoreAutoSchemeUpdate = false);

    public record UpdateSchemeIfObsoleteResponse;

    public record RpcGetProcessSchemeRequest(Guid ProcessId);

    public record RpcGetProcessSchemeResponse(Models.Scheme ProcessScheme);

    private readonly IServiceProvider _services;

    /// <summary>
    /// These response records carry no data, so a single static instance of each is reused for
    /// every request.
    /// </summary>
    private static SetSchemeIsObsoleteResponse SetSchemeIsObsoleteResponseInstance { get; } = new();

    private static UpdateSchemeIfObsoleteResponse UpdateSchemeIfObsoleteResponseInstance { get; } = new();

    public RpcScheme(IServiceProvider services)
    {
        _services = services;
    }

    /// <summary>
    /// This getter runs on each access rather than caching a value, so every call resolves the
    /// runtime for the request currently being served.
    /// </summary>
    private Core.Runtime.WorkflowRuntime Runtime => _services.GetHttpContextWorkflowRuntime();

    [Operation("workflow-api.rpc.get-scheme-codes")]
    [PostEndpoint("rpc/get-scheme-codes")]
    [EndpointSummary("Get scheme codes with optional filtering by tags.")]
    public async Task<Results<Ok<GetSchemeCodesResponse>, BadRequest<Error>>> GetSchemeCodes(
        GetSchemeCodesRequest request)
    {
        // A null tenant id after normalization means the query is not scoped to a tenant.
        var tenantId = _services.GetHttpContextWorkflowTenantId().NormalizeTenantId();
        // Four runtime overloads cover the tag and tenant combinations; for example, Tags null
        // with a tenant present calls GetSchemeCodesAsync(tenantId). The cast on null selects the
        // list overload rather than the tenant overload.
        var schemeCodes = request.Tags == null
            ? tenantId == null
                ? await Runtime.GetSchemeCodesAsync((List<string>?)null).ConfigureAwait(false)
                : await Runtime.GetSchemeCodesAsync(tenantId).ConfigureAwait(false)
            : tenantId == null
                ? await Runtime.GetSchemeCodesAsync(request.Tags).ConfigureAwait(false)
                : await Runtime.GetSchemeCodesAsync(tenantId, request.Tags).ConfigureAwait(false);
        return TypedResults.Ok(new GetSchemeCodesResponse(schemeCodes));
    }

    [Operation("workflow-api.rpc.set-scheme-is-obsolete")]
    [PostEndpoint("rpc/set-scheme-is-obsolete")]
    [EndpointSummary("Set all process schemes with the specified scheme code as obsolete.")]
    public async Task<Results<Ok<SetSchemeIsObsoleteResponse>, BadRequest<Error>>> SetSchemeIsObsolete(
        SetSchemeIsObsoleteRequest request)
    {
        var tenantId = _services.GetHttpContextWorkflowTenantId().NormalizeTenantId();
        // The tenant id is passed even when null, so the same call serves both tenant-scoped and
        // unscoped requests.
        await Runtime.SetSchemeIsObsoleteAsync(request.SchemeCode, tenantId).ConfigureAwait(false);
        return TypedResults.Ok(SetSchemeIsObsoleteResponseInstance);
    }

    [Operation("workflow-api.rpc.update-scheme-if-obsolete")]
    [PostEndpoint("rpc/update-scheme-if-obsolete")]
    [EndpointSummary("Update scheme of the process instance if it is obsolete.")]
    public async Task<Results<Ok<UpdateSchemeIfObsoleteResponse>, BadRequest<Error>>> UpdateSchemeIfObsolete(
        UpdateSchemeIfObsoleteRequest request)
    {
        await Runtime.UpdateSchemeIfObsoleteAsync(request.ProcessId, request.IgnoreAutoSchemeUpdate).ConfigureAwait(false);
        return TypedResults.Ok(UpdateSchemeIfObsoleteResponseInstance);
    }

    [Operation("workflow-api.rpc.get-process-scheme")]
    [PostEndpoint("rpc/get-process-scheme")]
    [EndpointSummary("Get the scheme of the process instance.")]
    public async Task<Results<Ok<RpcGetProcessSchemeResponse>, BadRequest<Error>>> GetProcessScheme(
        RpcGetProcessSchemeRequest request)
    {
        var processDefinition = await Runtime.GetProcessSchemeAsync(request.ProcessId).ConfigureAwait(false);
        // Converts the runtime's process definition into the API's Scheme model before it is
        // returned.
        var scheme = processDefinition.FromProcessDefinition();
        return TypedResults.Ok(new RpcGetProcessSchemeResponse(scheme));
    }
}
