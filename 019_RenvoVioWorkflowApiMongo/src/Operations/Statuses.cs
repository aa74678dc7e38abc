/*
 * Serves read-only workflow process statuses from the MongoDB "WorkflowProcessInstance"
 * collection, always scoped to one tenant. The two list methods run a query through the shared
 * query helpers and project each entity's Status into a model keyed by that entity's Id. GetAsync
 * looks up a single process by id and tenant. Tenant scoping comes from the filter builders at the
 * bottom, which every method uses.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using MongoDB.Bson;
using MongoDB.Driver;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Api.Mongo.Entities;
using RenvoVio.Workflow.Api.Operations.Interfaces;

namespace RenvoVio.Workflow.Api.Mongo.Operations;

internal class Statuses(MongoConfiguration configuration) : IStatuses
{
    private readonly string _collectionName = "WorkflowProcessInstance";

    public MongoConfiguration Configuration { get; } = configuration;

    /// <summary>
    /// The collection is fetched from the configuration on each access rather than held in a field.
    /// </summary>
    public IMongoCollection<ProcessEntity> Collection => Configuration.GetCollection<ProcessEntity>(_collectionName);

    public async Task<Results<Ok<GetCollectionResponse<StatusModel>>, BadRequest<Error>>> SearchAsync(Query<StatusField> query, string? tenantId)
    {
        var tenantFilter = CreateTenantFilter(tenantId);

        var entities = await Collection.GetByQueryAsync(query, SearchFields.Status, ValueConverters.Status, tenantFilter, "Status");
        var models = entities.Select(entity => entity.Status.ToModel(entity.Id)).ToArray();
        // A separate count query runs only when paging is requested. With Skip 0 and Take 0 every
        // match is already loaded, so the array length is the total. With Take 10, the count
        // returns all matches, for example 57, not just the 10 on this page.
        var totalCount = query.Skip != 0 || query.Take != 0 ? await Collection.CountByQueryAsync(query, SearchFields.Status, ValueConverters.Status, tenantFilter, "Status") : models.Length;

        return TypedResults.Ok(new GetCollectionResponse<StatusModel>(models, totalCount));
    }

    /// <summary>
    /// Builds the Query from loose arguments and then follows the same path as SearchAsync.
    /// </summary>
    public async Task<Results<Ok<GetCollectionResponse<StatusModel>>, BadRequest<Error>>> GetCollectionAsync(
        string? search,
        Filter<StatusField>[] filters,
        Sort<StatusField>[]? sorts = null,
        long skip = 0,
        long take = 0,
        string? tenantId = null)
    {
        var query = new Query<StatusField>(search, filters, sorts, skip, take);
        var tenantFilter = CreateTenantFilter(tenantId);

        var entities = await Collection.GetByQueryAsync(query, SearchFields.Status, ValueConverters.Status, tenantFilter, "Status");
        var models = entities.Select(entity => entity.Status.ToModel(entity.Id)).ToArray();
        var totalCount = query.Skip != 0 || query.Take != 0 ? await Collection.CountByQueryAsync(query, SearchFields.Status, ValueConverters.Status, tenantFilter, "Status") : models.Length;

        return TypedResults.Ok(new GetCollectionResponse<StatusModel>(models, totalCount));
    }

    public async Task<Results<Ok<StatusModel>, NotFound<Error>, BadRequest<Error>>> GetAsync(Guid processId, string? tenantId)
    {
        var filter = CreateStatusFilter(processId, tenantId);
        var entity = await Collection.Find(filter).FirstOrDefaultAsync();

        // Both a missing document and a document with no Status produce NotFound.
        if (entity?.Status == null)
        {
            return TypedResults.NotFound(Error.NotFound($"Status with id {processId} not found"));
        }

        return TypedResults.Ok(entity.Status.ToModel(processId));
    }

    /// <summary>
    /// A null tenantId matches only documents whose TenantId is null or absent, not documents from
    /// every tenant.
    /// </summary>
    private static FilterDefinition<ProcessEntity> CreateTenantFilter(string? tenantId) =>
        Builders<ProcessEntity>.Filter.Eq(p => p.TenantId, tenantId);

    private static FilterDefinition<ProcessEntity> CreateStatusFilter(Guid processId, string? tenantId) =>
        Builders<ProcessEntity>.Filter.And(
            Builders<ProcessEntity>.Filter.Eq(p => p.Id, processId),
            CreateTenantFilter(tenantId)
        );
}
