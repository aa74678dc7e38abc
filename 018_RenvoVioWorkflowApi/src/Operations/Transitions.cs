/*
 * Offers read and delete endpoints, with no create or update, for the transitions of process
 * instances, plus a POST search across all processes. Routes other than search carry the process
 * id under a guid constraint. Every method forwards its arguments with the normalized tenant id to
 * the Transitions part of the data provider. A single transition is addressed by the process id
 * together with its own Guid id.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Http.Metadata;
using Microsoft.AspNetCore.Mvc;
using RenvoVio.Workflow.Api.Builder;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Api.Services;

namespace RenvoVio.Workflow.Api.Operations;

internal class Transitions(IServiceProvider services) : IOperationGroup
{
    private IDataProviderInternal DataProvider => services.GetHttpContextDataProviderInternal();
    /// <summary>
    /// Read and normalized again on each access instead of being cached.
    /// </summary>
    private string TenantId => services.GetHttpContextWorkflowTenantId().NormalizeTenantId();

    [OperationAttribute("workflow-api.search.processes.transitions")]
    [PostEndpoint("search/processes/transitions")]
    [EndpointSummary("Retrieve transitions collection and total count across all process instances, with optional search, filters, sorting, and paging.")]
    public Task<Results<Ok<GetCollectionResponse<TransitionModel>>, BadRequest<Error>>> SearchAsync(
        [FromBody] Query<TransitionField> query)
    {
        // Spans every process instance; only the query body and tenant narrow it.
        return DataProvider.Transitions.SearchAsync(query, TenantId);
    }

    [OperationAttribute("workflow-api.data.processes.transitions.get-collection")]
    [GetEndpoint("data/processes/{processId:guid}/transitions")]
    [EndpointSummary("Retrieve transitions collection and total count for a specific process instance ID, with optional search, filters, sorting, and paging.")]
    public Task<Results<Ok<GetCollectionResponse<TransitionModel>>, BadRequest<Error>>> GetCollectionAsync(
        Guid processId,
        [FromQuery] string search,
        [FromQuery] Filter<TransitionField>[] filters,
        [FromQuery] Sort<TransitionField>[]? sorts = null,
        [FromQuery] long skip = 0,
        [FromQuery] long take = 0)
    {
        // The route's process id limits this to one instance, while search, filters, sorts and
        // paging come from the query string.
        return DataProvider.Transitions.GetCollectionAsync(processId, search, filters, sorts, skip, take, TenantId);
    }

    [OperationAttribute("workflow-api.data.processes.transitions.delete-collection")]
    [DeleteEndpoint("data/processes/{processId:guid}/transitions")]
    [EndpointSummary("Delete multiple transitions for a specific process instance ID, with optional filters.")]
    public Task<Results<Ok<DeleteCollectionResponse>, BadRequest<Error>>> DeleteCollectionAsync(
        Guid processId,
        [FromQuery] Filter<TransitionField>[] filters)
    {
        // Optional filters select which of the process's transitions are deleted; the id and
        // filters are passed on unchanged.
        return DataProvider.Transitions.DeleteCollectionAsync(processId, filters, TenantId);
    }

    [OperationAttribute("workflow-api.data.processes.transitions.get")]
    [GetEndpoint("data/processes/{processId:guid}/transitions/{id}")]
    [EndpointSummary("Retrieve a single transition for a specific process instance ID and transition ID.")]
    public Task<Results<Ok<TransitionModel>, NotFound<Error>, BadRequest<Error>>> GetAsync(
        Guid processId,
        Guid id)
    {
        // Both ids are Guids, but only the process id has a route constraint; the transition id is
        // left to parameter binding.
        return DataProvider.Transitions.GetAsync(processId, id, TenantId);
    }

    [OperationAttribute("workflow-api.data.processes.transitions.delete")]
    [DeleteEndpoint("data/processes/{processId:guid}/transitions/{id}")]
    [EndpointSummary("Delete a single transition for a specific process instance ID and transition ID.")]
    public Task<Results<Ok<DeleteResponse>, BadRequest<Error>>> DeleteAsync(Guid processId, Guid id)
    {
        return DataProvider.Transitions.DeleteAsync(processId, id, TenantId);
    }
}
