/*
 * Publishes create, read, update and delete endpoints for the timers of process instances, plus a
 * POST search that spans all processes. Apart from search, every route carries the process id
 * under a guid constraint. The methods pass that id, any timer name, the request data and the
 * normalized tenant id on to the Timers part of the data provider. A single timer is addressed by
 * the pair of process id and name, while bulk operations act on one process's timers.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Http.Metadata;
using Microsoft.AspNetCore.Mvc;
using RenvoVio.Workflow.Api.Builder;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Api.Services;

namespace RenvoVio.Workflow.Api.Operations;

internal class Timers(IServiceProvider services) : IOperationGroup
{
    private IDataProviderInternal DataProvider => services.GetHttpContextDataProviderInternal();
    /// <summary>
    /// Evaluated per access, so each provider call reads and normalizes the tenant id again.
    /// </summary>
    private string TenantId => services.GetHttpContextWorkflowTenantId().NormalizeTenantId();

    [OperationAttribute("workflow-api.search.processes.timers")]
    [PostEndpoint("search/processes/timers")]
    [EndpointSummary("Retrieve timers collection and total count across all process instances, with optional search, filters, sorting, and paging.")]
    public Task<Results<Ok<GetCollectionResponse<TimerModel>>, BadRequest<Error>>> SearchAsync(
        [FromBody] Query<TimerField> query)
    {
        // No process id here, so the search is narrowed only by the query and the tenant.
        return DataProvider.Timers.SearchAsync(query, TenantId);
    }

    /// <summary>
    /// The guid route constraint means a path segment that is not a GUID does not match this route
    /// at all, rather than reaching the method.
    /// </summary>
    [OperationAttribute("workflow-api.data.processes.timers.get-collection")]
    [GetEndpoint("data/processes/{processId:guid}/timers")]
    [EndpointSummary("Retrieve timers collection and total count for a specific process instance ID, with optional search, filters, sorting, and paging.")]
    public Task<Results<Ok<GetCollectionResponse<TimerModel>>, BadRequest<Error>>> GetCollectionAsync(
        Guid processId,
        [FromQuery] string search,
        [FromQuery] Filter<TimerField>[] filters,
        [FromQuery] Sort<TimerField>[]? sorts = null,
        [FromQuery] long skip = 0,
        [FromQuery] long take = 0)
    {
        // Scoped to one process; search, filters, sorts and paging arrive from the query string
        // instead of a body.
        return DataProvider.Timers.GetCollectionAsync(processId, search, filters, sorts, skip, take, TenantId);
    }

    [OperationAttribute("workflow-api.data.processes.timers.create-collection")]
    [PostEndpoint("data/processes/{processId:guid}/timers")]
    [EndpointSummary("Create multiple timers for a specific process instance ID from an array of creation requests.")]
    public Task<Results<Ok<CreateCollectionResponse>, BadRequest<Error>>> CreateCollectionAsync(
        Guid processId,
        TimerCreateRequestWithName[] requests)
    {
        // Unlike CreateAsync, the route gives no timer name; the array of
        // TimerCreateRequestWithName is passed whole with the process id.
        return DataProvider.Timers.CreateCollectionAsync(processId, requests, TenantId);
    }

    [OperationAttribute("workflow-api.data.processes.timers.delete-collection")]
    [DeleteEndpoint("data/processes/{processId:guid}/timers")]
    [EndpointSummary("Delete multiple timers for a specific process instance ID, with optional filters.")]
    public Task<Results<Ok<DeleteCollectionResponse>, BadRequest<Error>>> DeleteCollectionAsync(
        Guid processId,
        [FromQuery] Filter<TimerField>[] filters)
    {
        // Filters choose which of the process's timers are removed and are bound from the query
        // string.
        return DataProvider.Timers.DeleteCollectionAsync(processId, filters, TenantId);
    }

    [OperationAttribute("workflow-api.data.processes.timers.get")]
    [GetEndpoint("data/processes/{processId:guid}/timers/{name}")]
    [EndpointSummary("Retrieve a single timer for a specific process instance ID and timer name.")]
    public Task<Results<Ok<TimerModel>, NotFound<Error>, BadRequest<Error>>> GetAsync(Guid processId, string name)
    {
        return DataProvider.Timers.GetAsync(processId, name, TenantId);
    }

    [OperationAttribute("workflow-api.data.processes.timers.create")]
    [PostEndpoint("data/processes/{processId:guid}/timers/{name}")]
    [EndpointSummary("Create a single timer for a specific process instance ID, using timer name and creation request.")]
    public Task<Results<Ok<CreateResponse>, BadRequest<Error>>> CreateAsync(
        Guid processId,
        string name,
        [FromBody] TimerCreateRequest request)
    {
        // The route's name and the body are passed separately, with the process id first and the
        // tenant last.
        return DataProvider.Timers.CreateAsync(processId, name, request, TenantId);
    }

    [OperationAttribute("workflow-api.data.processes.timers.update")]
    [PutEndpoint("data/processes/{processId:guid}/timers/{name}")]
    [EndpointSummary("Update a single timer for a specific process instance ID and timer name, using an update request.")]
    public Task<Results<Ok<UpdateResponse>, BadRequest<Error>>> UpdateAsync(
        Guid processId,
        string name,
        [FromBody] TimerUpdateRequest request)
    {
        // Updates use the same process id, name, body, tenant order as creation.
        return DataProvider.Timers.UpdateAsync(processId, name, request, TenantId);
    }

    [OperationAttribute("workflow-api.data.processes.timers.delete")]
    [DeleteEndpoint("data/processes/{processId:guid}/timers/{name}")]
    [EndpointSummary("Delete a single timer for a specific process instance ID and timer name.")]
    public Task<Results<Ok<DeleteResponse>, BadRequest<Error>>> DeleteAsync(Guid processId, string name)
    {
        // Delete needs only the process id and name pair, plus the tenant.
        return DataProvider.Timers.DeleteAsync(processId, name, TenantId);
    }
}
