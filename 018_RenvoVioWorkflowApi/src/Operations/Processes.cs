/*
 * Exposes workflow process instances as HTTP operations for search, collection read, single read
 * and update. Each method forwards its inputs, together with the normalized tenant id, to the
 * matching method of the data provider's Processes member and returns its task unchanged. There
 * are no create or delete operations for processes.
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

class Processes : IOperationGroup
{
    public Processes(IServiceProvider services)
    {
        _services = services;
    }

    /// <summary>
    /// The expression is evaluated on each access, so every operation fetches the provider from the
    /// service provider anew.
    /// </summary>
    private IDataProviderInternal DataProvider => _services.GetHttpContextDataProviderInternal();

    /// <summary>
    /// This is normalized on every read, the same way as in the Parameters operation group.
    /// </summary>
    private string TenantId => _services.GetHttpContextWorkflowTenantId().NormalizeTenantId();

    private readonly IServiceProvider _services;

    /// <summary>
    /// POST takes one Query object from the body, whereas GetCollectionAsync builds the same inputs
    /// from separate query-string values.
    /// </summary>
    [Operation("workflow-api.search.processes")]
    [PostEndpoint("search/processes")]
    [EndpointSummary("Retrieve processes collection and total count, with optional search, filters, sorting, and paging.")]
    public Task<Results<Ok<GetCollectionResponse<ProcessModel>>, BadRequest<Error>>> SearchAsync([FromBody] Query<ProcessField> query)
        => DataProvider.Processes.SearchAsync(query, TenantId);

    /// <summary>
    /// sorts defaults to null, and skip and take default to 0, when they are not given in the query
    /// string.
    /// </summary>
    [Operation("workflow-api.data.processes.get-collection")]
    [GetEndpoint("data/processes")]
    [EndpointSummary("Retrieve processes collection and total count, with optional search, filters, sorting, and paging.")]
    public Task<Results<Ok<GetCollectionResponse<ProcessModel>>, BadRequest<Error>>> GetCollectionAsync([FromQuery] string search, [FromQuery] Filter<ProcessField>[] filters, [FromQuery] Sort<ProcessField>[] sorts = null, [FromQuery] long skip = 0, [FromQuery] long take = 0)
        => DataProvider.Processes.GetCollectionAsync(search, filters, sorts, skip, take, TenantId);

    /// <summary>
    /// The :guid route constraint means a non-GUID id does not match this route at all.
    /// </summary>
    [Operation("workflow-api.data.processes.get")]
    [GetEndpoint("data/processes/{id:guid}")]
    [EndpointSummary("Retrieve a single process by ID.")]
    public Task<Results<Ok<ProcessModel>, NotFound<Error>, BadRequest<Error>>> GetAsync(Guid id)
        => DataProvider.Processes.GetAsync(id, TenantId);

    /// <summary>
    /// The id from the route and the request body are forwarded separately.
    /// </summary>
    [Operation("workflow-api.data.processes.update")]
    [PutEndpoint("data/processes/{id:guid}")]
    [EndpointSummary("Update a single process by ID.")]
    public Task<Results<Ok<UpdateResponse>, BadRequest<Error>>> UpdateAsync(Guid id, [FromBody] ProcessUpdateRequest request)
        => DataProvider.Processes.UpdateAsync(id, request, TenantId);
}
