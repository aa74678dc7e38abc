/*
 * Serves workflow process instances from a MongoDB collection and scopes every read and update to
 * one tenant. Search and listing share one path: build a tenant filter, fetch the matching
 * entities through the query extension, map each one to a model, then work out a total count.
 * Single lookups and updates add an id match to the same tenant filter, so a process that belongs
 * to another tenant behaves exactly like a missing one.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using MongoDB.Driver;
using RenvoVio.Workflow.Api.Operations.Interfaces;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Api.Mongo.Entities;


namespace RenvoVio.Workflow.Api.Mongo.Operations;

internal class Processes : IProcesses
{
    private readonly string _collectionName = "WorkflowProcessInstance";

    public Processes(MongoConfiguration configuration)
    {
        Configuration = configuration;
    }

    public MongoConfiguration Configuration { get; }

    /// <summary>
    /// Expression-bodied, so the configuration is asked for the collection on every access, and all
    /// methods use the same collection name.
    /// </summary>
    public IMongoCollection<ProcessEntity> Collection => Configuration.GetCollection<ProcessEntity>(_collectionName);

    public async Task<Results<Ok<GetCollectionResponse<ProcessModel>>, BadRequest<Error>>> SearchAsync(Query<ProcessField> query, string tenantId)
    {
        var tenantFilter = CreateTenantFilter(tenantId);

        var entities = await Collection.GetByQueryAsync(query, SearchFields.Process, ValueConverters.Process, tenantFilter);

        var models = entities.Select(entity => entity.ToModel()).ToArray();

        // When paging is off (skip and take both zero), the fetched array is the whole result, so
        // its length is the total. Otherwise a second count query runs. For example, skip 20 and
        // take 10 return at most 10 models, while count reports every match.
        long count = query.Skip != 0 || query.Take != 0
            ? await Collection.CountByQueryAsync(query, SearchFields.Process, ValueConverters.Process, tenantFilter)
            : models.Length;

        return TypedResults.Ok(new GetCollectionResponse<ProcessModel>(models, count));
    }

    /// <summary>
    /// Follows the same flow as SearchAsync but builds the query from separate arguments. tenantId
    /// defaults to null, and a MongoDB equality on null matches documents whose TenantId is null or
    /// absent.
    /// </summary>
    public async Task<Results<Ok<GetCollectionResponse<ProcessModel>>, BadRequest<Error>>> GetCollectionAsync(string? search, Filter<ProcessField>?[] filters, Sort<ProcessField>[] sorts = null,
        long skip = 0, long take = 0, string tenantId = null)
    {
        var query = new Query<ProcessField>(search, filters, sorts, skip, take);

        var tenantFilter = CreateTenantFilter(tenantId);

        var entities = await Collection.GetByQueryAsync(query, SearchFields.Process, ValueConverters.Process, tenantFilter);

        var models = entities.Select(entity => entity.ToModel()).ToArray();

        long count = query.Skip != 0 || query.Take != 0
            ? await Collection.CountByQueryAsync(query, SearchFields.Process, ValueConverters.Process, tenantFilter)
            : models.Length;

        return TypedResults.Ok(new GetCollectionResponse<ProcessModel>(models, count));
    }

    public async Task<Results<Ok<ProcessModel>, NotFound<Error>, BadRequest<Error>>> GetAsync(Guid id, string tenantId)
    {
        var entity = await Collection.Find(CreateProcessFilter(id, tenantId)).FirstOrDefaultAsync();
        if (entity == null)
        {
            return TypedResults.NotFound(Error.NotFound($"Process with id {id} not found"));
        }

        return TypedResults.Ok(entity.ToModel());
    }

    public async Task<Results<Ok<UpdateResponse>, BadRequest<Error>>> UpdateAsync(Guid id, ProcessUpdateRequest request, string tenantId)
    {
        var updates = new List<UpdateDefinition<ProcessEntity>>();
        // Only a non-blank CalendarName becomes a set operation. A null, empty or whitespace value
        // leaves the stored field unchanged.
        if (!string.IsNullOrWhiteSpace(request.CalendarName)) updates.Add(Builders<ProcessEntity>.Update.Set(p => p.CalendarName, request.CalendarName));
        // With nothing to set, the database is not contacted and zero modified documents are
        // reported.
        if (updates.Count == 0) return TypedResults.Ok(new UpdateResponse(0));
        var update = Builders<ProcessEntity>.Update.Combine(updates);
        var result = await Collection.UpdateManyAsync(CreateProcessFilter(id, tenantId), update);
        // ModifiedCount counts only documents that actually changed, so setting the value a
        // process already has reports zero.
        return TypedResults.Ok(new UpdateResponse(result.ModifiedCount));
    }

    private static FilterDefinition<ProcessEntity> CreateTenantFilter(string tenantId)
    {
        return Builders<ProcessEntity>.Filter.Eq(p => p.TenantId, tenantId);
    }

    private static FilterDefinition<ProcessEntity> CreateProcessFilter(Guid id, string tenantId)
    {
        return Builders<ProcessEntity>.Filter.And(
            Builders<ProcessEntity>.Filter.Eq(p => p.Id, id),
            CreateTenantFilter(tenantId)
        );
    }
}
