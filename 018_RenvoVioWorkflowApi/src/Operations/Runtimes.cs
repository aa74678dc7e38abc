/*
 * Exposes read-only HTTP operations over workflow runtimes: a POST search taking a query body, a
 * GET collection taking search, filters, sorts and paging from the query string, and a GET by id.
 * Each method forwards its arguments unchanged to the Runtimes part of the data provider and
 * returns that call's task. None of them passes a tenant id.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using RenvoVio.Workflow.Api.Builder;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Api.Operations.Interfaces;

namespace RenvoVio.Workflow.Api.Operations;

internal class Runtimes(IServiceProvider services) : IOperationGroup, IRuntimes
{
    /// <summary>
    /// Read afresh from the injected services on every access rather than stored, so each call uses
    /// whatever provider GetHttpContextDataProviderInternal yields at that moment.
    /// </summary>
    private Services.IDataProviderInternal DataProvider => services.GetHttpContextDataProviderInternal();

    [OperationAttribute("workflow-api.search.runtimes")]
    [PostEndpoint("search/runtimes")]
    [EndpointSummary("Retrieve runtimes collection and total count, with optional search, filters, sorting, and paging.")]
    public Task<Results<Ok<GetCollectionResponse<RuntimeModel>>, BadRequest<Error>>> SearchAsync([FromBody] Query<RuntimeField> query)
    {
        return DataProvider.Runtimes.SearchAsync(query);
    }

    [OperationAttribute("workflow-api.data.runtimes.get-collection")]
    [GetEndpoint("data/runtimes")]
    [EndpointSummary("Retrieve runtimes collection and total count, with optional search, filters, sorting, and paging.")]
    public Task<Results<Ok<GetCollectionResponse<RuntimeModel>>, BadRequest<Error>>> GetCollectionAsync(
        [FromQuery] string search,
        [FromQuery] Filter<RuntimeField>[] filters,
        [FromQuery] Sort<RuntimeField>[]? sorts = null,
        [FromQuery] long skip = 0,
        [FromQuery] long take = 0)
    {
        return DataProvider.Runtimes.GetCollectionAsync(search, filters, sorts, skip, take);
    }

    [OperationAttribute("workflow-api.data.runtimes.get")]
    [GetEndpoint("data/runtimes/{id}")]
    [EndpointSummary("Retrieve a single runtime by ID.")]
    public Task<Results<Ok<RuntimeModel>, NotFound<Error>, BadRequest<Error>>> GetAsync(string id)
    {
        return DataProvider.Runtimes.GetAsync(id);
    }
}
