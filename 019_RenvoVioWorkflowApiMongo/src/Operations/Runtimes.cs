/*
 * Serves workflow runtime records from a MongoDB collection without any tenant scoping. Search and
 * listing fetch entities through the query extension, map them to models and compute a total.
 * GetAsync looks up one record by its RuntimeId string.
 */
using MongoDB.Driver;
using RenvoVio.Workflow.Api.Operations.Interfaces;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Api.Mongo.Entities;
using Microsoft.AspNetCore.Http.HttpResults;


namespace RenvoVio.Workflow.Api.Mongo.Operations;

internal class Runtimes : IRuntimes
{
    private readonly string _collectionName = "WorkflowRuntime";

    public Runtimes(MongoConfiguration configuration)
    {
        Configuration = configuration;
    }

    public MongoConfiguration Configuration { get; }

    public IMongoCollection<RuntimeEntity> Collection => Configuration.GetCollection<RuntimeEntity>(_collectionName);

    public async Task<Results<Ok<GetCollectionResponse<RuntimeModel>>, BadRequest<Error>>> SearchAsync(Query<RuntimeField> query)
    {
        var entities = await Collection.GetByQueryAsync(query, SearchFields.Runtime, ValueConverters.Runtime);

        var models = entities.Select(entity => entity.ToModel()).ToArray();

        // When skip and take are both zero, the fetched set is complete, so its length is the
        // total. Any paging value triggers a separate count query over the same search fields and
        // converters.
        long count = query.Skip != 0 || query.Take != 0
            ? await Collection.CountByQueryAsync(query, SearchFields.Runtime, ValueConverters.Runtime)
            : models.Length;

        return TypedResults.Ok(new GetCollectionResponse<RuntimeModel>(models, count));
    }

    /// <summary>
    /// Builds the query from its arguments, then follows the same fetch, map and count steps as
    /// SearchAsync.
    /// </summary>
    public async Task<Results<Ok<GetCollectionResponse<RuntimeModel>>, BadRequest<Error>>> GetCollectionAsync(string? search, Filter<RuntimeField>?[] filters, Sort<RuntimeField>[] sorts = null, long skip = 0, long take = 0)
    {
        var query = new Query<RuntimeField>(search, filters, sorts, skip, take);

        var entities = await Collection.GetByQueryAsync(query, SearchFields.Runtime, ValueConverters.Runtime);

        var models = entities.Select(entity => entity.ToModel()).ToArray();

        long count = query.Skip != 0 || query.Take != 0
            ? await Collection.CountByQueryAsync(query, SearchFields.Runtime, ValueConverters.Runtime)
            : models.Length;

        return TypedResults.Ok(new GetCollectionResponse<RuntimeModel>(models, count));
    }

    public async Task<Results<Ok<RuntimeModel>, NotFound<Error>, BadRequest<Error>>> GetAsync(string id)
    {
        // Matches on RuntimeId. If several documents share one, only the first that the server
        // returns is used.
        var entity = await Collection.Find(r => r.RuntimeId == id).FirstOrDefaultAsync();
        if (entity == null)
        {
            return TypedResults.NotFound(Error.NotFound($"Runtime with id {id} not found"));
        }
        return TypedResults.Ok(entity.ToModel());
    }
}
