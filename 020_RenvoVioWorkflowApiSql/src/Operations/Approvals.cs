/*
 * Serves approval records for a workflow API from SQL storage, filtering every query by tenant
 * and, except in SearchAsync, by one process. Each method calls Configuration.Use(), holds the
 * result with await using until it returns, then queries the Approvals set of Db and maps entities
 * to ApprovalModel. Both list reads fetch the page first and count matches only when paging is
 * requested. Deletes report how many rows they removed, and only GetAsync returns NotFound for a
 * missing record.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using RenvoVio.DataEngine;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Api.Operations.Interfaces;
using RenvoVio.Workflow.Api.Sql.Entities;

namespace RenvoVio.Workflow.Api.Sql.Operations;

internal class Approvals(SqlConfiguration configuration) : IApprovals
{
    /// <summary>
    /// Each Approvals instance creates its own WorkflowDatabase, and every method reaches the table
    /// through it.
    /// </summary>
    public WorkflowDatabase Db { get; } = new();

    public SqlConfiguration Configuration { get; } = configuration;

    public async Task<Results<Ok<GetCollectionResponse<ApprovalModel>>, BadRequest<Error>>> SearchAsync(
        Query<ApprovalField> query,
        string tenantId)
    {
        // The object from Use() stays alive until the method returns, so both the fetch and the
        // count below run while it is held.
        await using var context = Configuration.Use();

        var entities = await Db
            .Approvals
            .GetByQueryAsync(query,
                SearchFields.Approval,
                ValueConverters.Approval,
                a => a.TenantId == tenantId);

        var approvals = entities.Select(entity => entity.ToModel()).ToArray();

        // When Skip and Take are both zero, the array length is reported as the total and no count
        // query runs. Otherwise, for example with Skip 20 and Take 10, a count runs with the same
        // query and tenant filter, and its long result is cast to int.
        var total = query is { Skip: 0, Take: 0 }
            ? approvals.Length
            : (int)await Db
                .Approvals
                .CountByQueryAsync(query,
                SearchFields.Approval,
                ValueConverters.Approval,
                a => a.TenantId == tenantId);

        return TypedResults.Ok(new GetCollectionResponse<ApprovalModel>(approvals, total));
    }

    public async Task<Results<Ok<GetCollectionResponse<ApprovalModel>>, BadRequest<Error>>> GetCollectionAsync(
        Guid processId,
        string? search,
        Filter<ApprovalField>[] filters,
        Sort<ApprovalField>[]? sorts = null,
        long skip = 0,
        long take = 0,
        string? tenantId = null)
    {
        await using var context = Configuration.Use();

        // The loose parameters are packed into one Query so that the same object drives both the
        // fetch and the count.
        var query = new Query<ApprovalField>(search, filters, sorts, skip, take);

        var entities = await Db
            .Approvals
            .GetByQueryAsync(query,
                SearchFields.Approval,
                ValueConverters.Approval,
                a => a.ProcessId == processId && a.TenantId == tenantId);

        var approvals = entities.Select(entity => entity.ToModel()).ToArray();

        var total = query is { Skip: 0, Take: 0 }
            ? approvals.Length
            : (int)await Db
                .Approvals
                .CountByQueryAsync(query,
                    SearchFields.Approval,
                    ValueConverters.Approval,
                    a => a.ProcessId == processId && a.TenantId == tenantId);

        return TypedResults.Ok(new GetCollectionResponse<ApprovalModel>(approvals, total));
    }

    public async Task<Results<Ok<DeleteCollectionResponse>, BadRequest<Error>>> DeleteCollectionAsync(
        Guid processId,
        Filter<ApprovalField>[] filters,
        string? tenantId)
    {
        await using var context = Configuration.Use();

        // Only the filters and the process and tenant predicate limit the delete, because this
        // method takes no search text or paging.
        var count = await Db
            .Approvals
            .DeleteByFiltersAsync(filters,
                ValueConverters.Approval,
                a => a.ProcessId == processId && a.TenantId == tenantId);

        return TypedResults.Ok(new DeleteCollectionResponse(count));
    }

    public async Task<Results<Ok<ApprovalModel>, NotFound<Error>, BadRequest<Error>>> GetAsync(
        Guid processId,
        Guid id,
        string? tenantId)
    {
        await using var context = Configuration.Use();

        var approval = await Db
            .Approvals
            .FirstAsync(a => a.ProcessId == processId && a.Id == id && a.TenantId == tenantId);

        // A null from FirstAsync means no row matched all three keys, and the method turns that
        // into a NotFound result.
        if (approval is null)
            return TypedResults.NotFound(Error.NotFound($"Approval with id {id} and process id {processId} not found"));

        return TypedResults.Ok(approval.ToModel());
    }

    public async Task<Results<Ok<DeleteResponse>, BadRequest<Error>>> DeleteAsync(
        Guid processId,
        Guid id,
        string? tenantId)
    {
        await using var context = Configuration.Use();

        var count = await Db
            .Approvals
            .DeleteAsync(a => a.ProcessId == processId && a.Id == id && a.TenantId == tenantId);

        // Unlike GetAsync, a delete that matches nothing still returns Ok, with a count of zero.
        return TypedResults.Ok(new DeleteResponse(count));
    }
}
