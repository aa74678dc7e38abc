/*
 * Serves the approval endpoints from the WorkflowApprovalHistory collection. Each method builds a
 * driver filter from the process id, approval id and tenant. It passes that filter either to the
 * shared query extensions (GetByQueryAsync, CountByQueryAsync, DeleteByFiltersAsync) or to the
 * driver's Find and DeleteMany. It then maps entities to ApprovalModel and wraps the outcome in
 * typed HTTP results.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using MongoDB.Driver;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Api.Mongo.Entities;
using RenvoVio.Workflow.Api.Operations.Interfaces;

namespace RenvoVio.Workflow.Api.Mongo.Operations;

/// <summary>
/// Reads and deletes the approval history the engine writes; every query is narrowed by the caller's
/// tenant, and all but search by the process as well.
/// </summary>
internal class Approvals(MongoConfiguration configuration) : IApprovals
{
    private readonly string _collectionName = "WorkflowApprovalHistory";

    public MongoConfiguration Configuration { get; } = configuration;

    /// <summary>
    /// Each access asks the configuration for the collection again; no collection reference is
    /// cached here.
    /// </summary>
    public IMongoCollection<ApprovalEntity> Collection => Configuration.GetCollection<ApprovalEntity>(_collectionName);

    public async Task<Results<Ok<GetCollectionResponse<ApprovalModel>>, BadRequest<Error>>> SearchAsync(Query<ApprovalField> query, string tenantId)
    {
        var tenantFilter = CreateTenantFilter(tenantId);
        // The tenant filter is handed to the extension as an extra condition alongside the query's
        // own search and filters.
        var entities = await Collection.GetByQueryAsync(query, SearchFields.Approval, ValueConverters.Approval, tenantFilter);
        var models = entities.Select(entity => entity.ToModel()).ToArray();

        // Unpaged, the page already holds every match; paged, a count gives the total.
        long count = query.Skip != 0 || query.Take != 0
            ? await Collection.CountByQueryAsync(query, SearchFields.Approval, ValueConverters.Approval, tenantFilter)
            : models.Length;

        return TypedResults.Ok(new GetCollectionResponse<ApprovalModel>(models, count));
    }

    /// <summary>
    /// Builds a Query from loose arguments so it can share the search path. The default null tenant
    /// matches only records that have no tenant.
    /// </summary>
    public async Task<Results<Ok<GetCollectionResponse<ApprovalModel>>, BadRequest<Error>>> GetCollectionAsync(Guid processId, string search,
        Filter<ApprovalField>[] filters, Sort<ApprovalField>[] sorts = null, long skip = 0, long take = 0, string tenantId = null)
    {
        var query = new Query<ApprovalField>(search, filters, sorts, skip, take);
        var processFilter = CreateApprovalFilter(processId, tenantId);
        var entities = await Collection.GetByQueryAsync(query, SearchFields.Approval, ValueConverters.Approval, processFilter);
        var models = entities.Select(entity => entity.ToModel()).ToArray();

        // With skip 20 and take 10 the page holds at most 10 models, so a second query counts
        // every match under the same filter, say 43. With both zero, no second round trip is made.
        // A skip without a take also triggers the count.
        long count = query.Skip != 0 || query.Take != 0
            ? await Collection.CountByQueryAsync(query, SearchFields.Approval, ValueConverters.Approval, processFilter)
            : models.Length;

        return TypedResults.Ok(new GetCollectionResponse<ApprovalModel>(models, count));
    }

    public async Task<Results<Ok<DeleteCollectionResponse>, BadRequest<Error>>> DeleteCollectionAsync(Guid processId, Filter<ApprovalField>[] filters, string tenantId)
    {
        // Only records that match the caller's filters and also belong to this process and tenant
        // are removed. The response reports how many were deleted.
        var deletedCount = await Collection.DeleteByFiltersAsync(filters, ValueConverters.Approval, CreateApprovalFilter(processId, tenantId));
        return TypedResults.Ok(new DeleteCollectionResponse(deletedCount));
    }

    public async Task<Results<Ok<ApprovalModel>, NotFound<Error>, BadRequest<Error>>> GetAsync(Guid processId, Guid id, string tenantId)
    {
        // Null results both when the id is absent and when it belongs to another process or
        // tenant, so both cases become NotFound.
        var entity = await Collection.Find(CreateApprovalIdFilter(processId, id, tenantId)).FirstOrDefaultAsync();
        if (entity == null)
        {
            return TypedResults.NotFound(Error.NotFound($"Approval with id {id} and process id {processId} not found"));
        }

        return TypedResults.Ok(entity.ToModel());
    }

    public async Task<Results<Ok<DeleteResponse>, BadRequest<Error>>> DeleteAsync(Guid processId, Guid id, string tenantId)
    {
        // A missing id still returns Ok, with a DeletedCount of 0, rather than NotFound.
        var result = await Collection.DeleteManyAsync(CreateApprovalIdFilter(processId, id, tenantId));
        return TypedResults.Ok(new DeleteResponse(result.DeletedCount));
    }

    /// <summary>
    /// A null tenant id matches only records without a tenant, never every tenant's.
    /// </summary>
    private static FilterDefinition<ApprovalEntity> CreateTenantFilter(string? tenantId) =>
        Builders<ApprovalEntity>.Filter.Eq(a => a.TenantId, tenantId);

    /// <summary>
    /// Every lookup by process also carries the tenant condition, so a process id from another
    /// tenant matches nothing.
    /// </summary>
    private static FilterDefinition<ApprovalEntity> CreateApprovalFilter(Guid processId, string? tenantId) =>
        Builders<ApprovalEntity>.Filter.And(
            Builders<ApprovalEntity>.Filter.Eq(a => a.ProcessId, processId),
            CreateTenantFilter(tenantId));

    /// <summary>
    /// Adding the process and tenant conditions to the id means a known approval id alone cannot
    /// reach another tenant's record.
    /// </summary>
    private static FilterDefinition<ApprovalEntity> CreateApprovalIdFilter(Guid processId, Guid id, string? tenantId) =>
        Builders<ApprovalEntity>.Filter.And(
            Builders<ApprovalEntity>.Filter.Eq(a => a.ProcessId, processId),
            Builders<ApprovalEntity>.Filter.Eq(a => a.Id, id),
            CreateTenantFilter(tenantId));
}
