/*
 * Exposes approval history entries of workflow process instances as HTTP endpoints: a search
 * across process instances, plus get, list and delete operations scoped to one process instance
 * ID. Each handler passes its bound route, query or body values unchanged to the matching method
 * on the data provider's Approvals member, adding the request tenant ID. It returns that task
 * directly without awaiting it, so result shaping and error results come from the provider.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Http.Metadata;
using Microsoft.AspNetCore.Mvc;
using RenvoVio.Workflow.Api.Builder;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Api.Services;
using RenvoVio.Workflow.Core.Runtime;
using System.Net.Mime;

namespace RenvoVio.Workflow.Api.Operations;

/// <summary>
/// Represents the approvals operation group.
/// </summary>
internal class Approvals(IServiceProvider services) : IOperationGroup
{
    /// <summary>
    /// Evaluated on each access, so every call resolves the data provider bound to the current
    /// request's HTTP context.
    /// </summary>
    private IDataProviderInternal DataProvider => services.GetHttpContextDataProviderInternal();
    
    /// <summary>
    /// The tenant ID from the HTTP context goes through NormalizeTenantId, so every provider call
    /// below receives the normalized form; the designer group passes its tenant ID without this
    /// step.
    /// </summary>
    private String TenantId => services.GetHttpContextWorkflowTenantId().NormalizeTenantId();

    [Operation("workflow-api.search.processes.approvals")]
    [PostEndpoint("search/processes/approvals")]
    [EndpointSummary("Retrieve approval history entries collection and total count across all process instances, with optional search, filters, sorting, and paging.")]
    public Task<Results<
        Ok<GetCollectionResponse<ApprovalModel>>,
        BadRequest<Error>>> SearchAsync(
        [FromBody] Query<ApprovalField> query)
    {
        // The whole query object, including any search, filters, sorting and paging, goes to the
        // provider with no process ID, which is what lets it span all process instances of the
        // tenant.
        return DataProvider.Approvals.SearchAsync(query, TenantId);
    }

    [Operation("workflow-api.data.processes.approvals.get-collection")]
    [GetEndpoint("data/processes/{processId:guid}/approvals")]
    [EndpointSummary("Retrieve approval history entries collection and total count for a specific process instance ID, with optional search, filters, sorting, and paging.")]
    public Task<Results<
        Ok<GetCollectionResponse<ApprovalModel>>,
        BadRequest<Error>>> GetCollectionAsync(
        Guid processId,
        [FromQuery] String search,
        [FromQuery] Filter<ApprovalField>[] filters,
        [FromQuery] Sort<ApprovalField>[] sorts = null!,
        [FromQuery] Int64 skip = 0,
        [FromQuery] Int64 take = 0)
    {
        // When absent from the query string, sorts default to null and skip and take to 0; they
        // are handed on as they are, so the provider decides how they are read.
        return DataProvider.Approvals.GetCollectionAsync(processId, search, filters, sorts, skip, take, TenantId);
    }

    [Operation("workflow-api.data.processes.approvals.delete-collection")]
    [DeleteEndpoint("data/processes/{processId:guid}/approvals")]
    [EndpointSummary("Delete multiple approval history entries for a specific process instance ID, with optional filters.")]
    public Task<Results<
        Ok<DeleteCollectionResponse>,
        BadRequest<Error>>> DeleteCollectionAsync(
        Guid processId,
        [FromQuery] Filter<ApprovalField>[] filters)
    {
        return DataProvider.Approvals.DeleteCollectionAsync(processId, filters, TenantId);
    }

    [Operation("workflow-api.data.processes.approvals.get")]
    [GetEndpoint("data/processes/{processId:guid}/approvals/{id}")]
    [EndpointSummary("Retrieve a single approval history entry for a specific process instance ID and entry ID.")]
    public Task<Results<
        Ok<ApprovalModel>,
        NotFound<Error>,
        BadRequest<Error>>> GetAsync(
        Guid processId,
        Guid id)
    {
        return DataProvider.Approvals.GetAsync(processId, id, TenantId);
    }

    [Operation("workflow-api.data.processes.approvals.delete")]
    [DeleteEndpoint("data/processes/{processId:guid}/approvals/{id}")]
    [EndpointSummary("Delete a single approval history entry for a specific process instance ID and entry ID.")]
    public Task<Results<
        Ok<DeleteResponse>,
        BadRequest<Error>>> DeleteAsync(
        Guid processId,
        Guid id)
    {
        // Unlike GetAsync, the declared results include no NotFound case, so this endpoint can
        // answer only Ok or BadRequest.
        return DataProvider.Approvals.DeleteAsync(processId, id, TenantId);
    }
}
