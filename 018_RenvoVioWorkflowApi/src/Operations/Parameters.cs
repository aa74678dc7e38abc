/*
 * Exposes the stored parameters of workflow process instances as HTTP operations: a cross-process
 * search, collection read, create and delete, and single-parameter get, create, update and delete.
 * Each operation method holds no logic of its own. It forwards its route, query and body values to
 * the matching method of the data provider's Parameters member and returns that task unchanged.
 * Every call also passes the tenant id, so each operation is scoped by tenant. The attributes on
 * each method supply the operation name, HTTP verb, route template and summary that describe the
 * endpoint.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using RenvoVio.Workflow.Api.Builder;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Api.Services;
using System;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Api.Operations;

/// <summary>
/// The only state is the service provider from the constructor, so the provider and tenant id are
/// looked up again on every call.
/// </summary>
class Parameters : IOperationGroup
{
    public Parameters(IServiceProvider services)
    {
        _services = services;
    }

    /// <summary>
    /// The expression runs on each read and nothing is cached in the instance, so each operation
    /// gets whatever provider the service provider's HTTP-context extension returns for that call.
    /// </summary>
    private IDataProviderInternal DataProvider => _services.GetHttpContextDataProviderInternal();

    /// <summary>
    /// The tenant id is read through the same service provider and passed through NormalizeTenantId
    /// on every read, so every operation below sends the normalized form.
    /// </summary>
    private string TenantId => _services.GetHttpContextWorkflowTenantId().NormalizeTenantId();

    private readonly IServiceProvider _services;

    /// <summary>
    /// The whole query, covering search, filters, sorting and paging, comes from the POST body, and
    /// it runs across all process instances, not just one.
    /// </summary>
    [Operation("workflow-api.search.processes.parameters")]
    [PostEndpoint("search/processes/parameters")]
    [EndpointSummary("Retrieve parameters collection and total count across all process instances, with optional search, filters, sorting, and paging.")]
    public Task<Results<Ok<GetCollectionResponse<ParameterModel>>, BadRequest<Error>>> SearchAsync([FromBody] Query<ParameterField> query)
        => DataProvider.Parameters.SearchAsync(query, TenantId);

    /// <summary>
    /// The same kind of result as SearchAsync, but for one process, with the search, filters,
    /// sorts, skip and take read from the query string; sorts defaults to null and skip and take to
    /// 0 when omitted.
    /// </summary>
    [Operation("workflow-api.data.processes.parameters.get-collection")]
    [GetEndpoint("data/processes/{processId:guid}/parameters")]
    [EndpointSummary("Retrieve parameters collection and total count for a specific process instance ID, with optional search, filters, sorting, and paging.")]
    public Task<Results<Ok<GetCollectionResponse<ParameterModel>>, BadRequest<Error>>> GetCollectionAsync(Guid processId, [FromQuery] string search, [FromQuery] Filter<ParameterField>[] filters, [FromQuery] Sort<ParameterField>[] sorts = null, [FromQuery] long skip = 0, [FromQuery] long take = 0)
        => DataProvider.Parameters.GetCollectionAsync(processId, search, filters, sorts, skip, take, TenantId);

    /// <summary>
    /// The body is an array of requests that each carry their own parameter name, unlike
    /// CreateAsync, where the name comes from the route.
    /// </summary>
    [Operation("workflow-api.data.processes.parameters.create-collection")]
    [PostEndpoint("data/processes/{processId:guid}/parameters")]
    [EndpointSummary("Create multiple parameters for a specific process instance ID from an array of creation requests.")]
    public Task<Results<Ok<CreateCollectionResponse>, BadRequest<Error>>> CreateCollectionAsync(Guid processId, ParameterCreateRequestWithName[] requests)
        => DataProvider.Parameters.CreateCollectionAsync(processId, requests, TenantId);

    /// <summary>
    /// Only filters are read from the query string; there is no search, sort or paging input for
    /// deletion.
    /// </summary>
    [Operation("workflow-api.data.processes.parameters.delete-collection")]
    [DeleteEndpoint("data/processes/{processId:guid}/parameters")]
    [EndpointSummary("Delete multiple parameters for a specific process instance ID, with optional filters.")]
    public Task<Results<Ok<DeleteCollectionResponse>, BadRequest<Error>>> DeleteCollectionAsync(Guid processId, [FromQuery] Filter<ParameterField>[] filters)
        => DataProvider.Parameters.DeleteCollectionAsync(processId, filters, TenantId);

    /// <summary>
    /// The {name} route segment has no constraint, so any text is accepted and forwarded as the
    /// parameter name.
    /// </summary>
    [Operation("workflow-api.data.processes.parameters.get")]
    [GetEndpoint("data/processes/{processId:guid}/parameters/{name}")]
    [EndpointSummary("Retrieve a single parameter for a specific process instance ID and parameter name.")]
    public Task<Results<Ok<ParameterModel>, NotFound<Error>, BadRequest<Error>>> GetAsync(Guid processId, string name)
        => DataProvider.Parameters.GetAsync(processId, name, TenantId);

    [Operation("workflow-api.data.processes.parameters.create")]
    [PostEndpoint("data/processes/{processId:guid}/parameters/{name}")]
    [EndpointSummary("Create a single parameter for a specific process instance ID using parameter name and creation request.")]
    public Task<Results<Ok<CreateResponse>, BadRequest<Error>>> CreateAsync(Guid processId, string name, [FromBody] ParameterCreateRequest request)
        => DataProvider.Parameters.CreateAsync(processId, name, request, TenantId);

    /// <summary>
    /// The process id and name come from the route and the update fields from the body.
    /// </summary>
    [Operation("workflow-api.data.processes.parameters.update")]
    [PutEndpoint("data/processes/{processId:guid}/parameters/{name}")]
    [EndpointSummary("Update a single parameter for a specific process instance ID and parameter name, using an update request.")]
    public Task<Results<Ok<UpdateResponse>, BadRequest<Error>>> UpdateAsync(Guid processId, string name, [FromBody] ParameterUpdateRequest request)
        => DataProvider.Parameters.UpdateAsync(processId, name, request, TenantId);

    [Operation("workflow-api.data.processes.parameters.delete")]
    [DeleteEndpoint("data/processes/{processId:guid}/parameters/{name}")]
    [EndpointSummary("Delete a single parameter for a specific process instance ID and parameter name.")]
    public Task<Results<Ok<DeleteResponse>, BadRequest<Error>>> DeleteAsync(Guid processId, string name)
        => DataProvider.Parameters.DeleteAsync(processId, name, TenantId);
}
