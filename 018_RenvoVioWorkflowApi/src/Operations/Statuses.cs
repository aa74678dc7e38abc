/*
 * Gives read-only HTTP access to process statuses: a POST search with a query body, a GET
 * collection with search, filters, sorts and paging in the query string, and a GET for one
 * process. Each method forwards to the Statuses part of the data provider and appends the
 * normalized tenant id.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Http.Metadata;
using Microsoft.AspNetCore.Mvc;
using RenvoVio.Workflow.Api.Builder;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Api.Services;

namespace RenvoVio.Workflow.Api.Operations;

internal class Statuses(IServiceProvider services) : IOperationGroup
{
    private IDataProviderInternal DataProvider => services.GetHttpContextDataProviderInternal();
    /// <summary>
    /// Recomputed on every access from the injected services and normalized before use.
    /// </summary>
    private string TenantId => services.GetHttpContextWorkflowTenantId().NormalizeTenantId();

    [OperationAttribute("workflow-api.search.statuses")]
    [PostEndpoint("search/statuses")]
    [EndpointSummary("Retrieve process statuses collection and total count, with optional search, filters, sorting, and paging.")]
    public Task<Results<Ok<GetCollectionResponse<StatusModel>>, BadRequest<Error>>> SearchAsync([FromBody] Query<StatusField> query)
    {
        return DataProvider.Statuses.SearchAsync(query, TenantId);
    }

    [OperationAttribute("workflow-api.data.statuses.get-collection")]
    [GetEndpoint("data/statuses")]
    [EndpointSummary("Retrieve process statuses collection and total count, with optional search, filters, sorting, and paging.")]
    public Task<Results<Ok<GetCollectionResponse<StatusModel>>, BadRequest<Error>>> GetCollectionAsync(
        [FromQuery] string search,
        [FromQuery] Filter<StatusField>[] filters,
        [FromQuery] Sort<StatusField>[]? sorts = null,
        [FromQuery] long skip = 0,
        [FromQuery] long take = 0)
    {
        // Sorts may be omitted and then arrive as null; skip and take are 0 when absent from the
        // query string.
        return DataProvider.Statuses.GetCollectionAsync(search, filters, sorts, skip, take, TenantId);
    }

    [OperationAttribute("workflow-api.data.statuses.get")]
    [GetEndpoint("data/statuses/{processId}")]
    [EndpointSummary("Retrieve a single process status by process ID.")]
    public Task<Results<Ok<StatusModel>, NotFound<Error>, BadRequest<Error>>> GetAsync(Guid processId)
    {
        // The status is keyed by the process Guid, and the tenant id travels with it to the
        // provider.
        return DataProvider.Statuses.GetAsync(processId, TenantId);
    }
}
