/*
 * Stores and queries named parameters kept as an embedded Persistence list inside process instance
 * documents in one MongoDB collection, always scoped by tenant. Reads flatten that list with an
 * aggregation pipeline that matches the process or tenant, unwinds Persistence and tags each
 * element with its owning document's id as ProcessId, then appends the search, filter, sort and
 * paging stages the query builds. Writes start a session transaction, load the whole process
 * document, change its Persistence list in memory and replace the document.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Api.Mongo.Entities;
using RenvoVio.Workflow.Api.Operations.Interfaces;

namespace RenvoVio.Workflow.Api.Mongo.Operations;

internal class Parameters(MongoConfiguration configuration) : IParameters
{
    /// <summary>
    /// Every operation reads and writes this single collection of process documents; parameters
    /// have no collection of their own.
    /// </summary>
    private readonly string _collectionName = "WorkflowProcessInstance";

    public MongoConfiguration Configuration { get; } = configuration;
    public MongoClient Client => Configuration.Client;
    public IMongoCollection<ProcessEntity> Collection => Configuration.GetCollection<ProcessEntity>(_collectionName);

    public async Task<Results<Ok<GetCollectionResponse<ParameterModel>>, BadRequest<Error>>> SearchAsync(
        Query<ParameterField> query, string? tenantId)
    {
        // Unlike GetCollectionAsync, this matches only on tenant, so parameters of every process
        // belonging to the tenant are searched together.
        var processFilter = CreateTenantFilter(tenantId);

        var entities = await Collection
            .Aggregate<ParameterAggregationEntity>(CreateProjectParametersPipeline(processFilter)
                .Concat(query.AggregateGet<ParameterAggregationEntity, ParameterField>(SearchFields.Parameter, ValueConverters.Parameter)).ToArray())
            .ToListAsync();

        // With both Skip and Take at zero the fetched list's length is taken as the total, saving
        // a second aggregation; otherwise the length of one page would understate the total, so a
        // separate count pipeline over the same flattened rows is run.
        var totalEntity = query.Skip == 0 && query.Take == 0
            ? new TotalEntity { Total = entities.Count }
            : await Collection.Aggregate<TotalEntity>(CreateProjectParametersPipeline(processFilter)
                .Concat(query.AggregateTotal<ParameterAggregationEntity, ParameterField>(SearchFields.Parameter, ValueConverters.Parameter)).ToArray())
                .FirstOrDefaultAsync();

        // If the count pipeline yields no document, as when nothing matches, the total falls back
        // to 0.
        return TypedResults.Ok(new GetCollectionResponse<ParameterModel>(
            entities.Select(entity => entity.ToModel()).ToArray(), totalEntity?.Total ?? 0));
    }

    public async Task<Results<Ok<GetCollectionResponse<ParameterModel>>, BadRequest<Error>>> GetCollectionAsync(
        System.Guid processId, string search, Filter<ParameterField>[] filters, Sort<ParameterField>[]? sorts = null,
        long skip = 0, long take = 0,
        string? tenantId = null)
    {
        // Same flow as SearchAsync, but the query is assembled from loose arguments and the match
        // is narrowed to one process.
        var query = new Query<ParameterField>(search, filters, sorts, skip, take);
        var processFilter = CreateProcessFilter(processId, tenantId);

        var entities = await Collection
            .Aggregate<ParameterAggregationEntity>(CreateProjectParametersPipeline(processFilter)
                .Concat(query.AggregateGet<ParameterAggregationEntity, ParameterField>(SearchFields.Parameter, ValueConverters.Parameter)).ToArray())
            .ToListAsync();

        var totalEntity = query.Skip == 0 && query.Take == 0
            ? new TotalEntity { Total = entities.Count }
            : await Collection.Aggregate<TotalEntity>(CreateProjectParametersPipeline(processFilter)
                .Concat(query.AggregateTotal<ParameterAggregationEntity, ParameterField>(SearchFields.Parameter, ValueConverters.Parameter)).ToArray())
                .FirstOrDefaultAsync();

        return TypedResults.Ok(new GetCollectionResponse<ParameterModel>(
            entities.Select(entity => entity.ToModel()).ToArray(), totalEntity?.Total ?? 0));
    }

    public async Task<Results<Ok<CreateCollectionResponse>, BadRequest<Error>>> CreateCollectionAsync(
        System.Guid processId, ParameterCreateRequestWithName[] requests, string? tenantId)
    {
        // The find and replace below both pass the session, so the read-modify-write runs inside
        // one transaction; on the early not-found return nothing is committed and the using
        // disposes the session.
        using var session = await Client.StartSessionAsync();
        session.StartTransaction();

        var processFilter = CreateProcessFilter(processId, tenantId);
        var processEntity = await Collection.Find(session, processFilter).FirstOrDefaultAsync();
        if (processEntity is null)
            return TypedResults.BadRequest(Error.NotFound($"Process instance with process id {processId} not found"));

        // No check against existing names is made, so a name already present gains a second entry;
        // update and delete act on every entry sharing a name.
        var entities = requests.Select(request => new ParameterEntity(request)).ToArray();
        processEntity.Persistence.AddRange(entities);

        await Collection.ReplaceOneAsync(session, processFilter, processEntity);
        await session.CommitTransactionAsync();

        return TypedResults.Ok(new CreateCollectionResponse(entities.Length));
    }

    public async Task<Results<Ok<DeleteCollectionResponse>, BadRequest<Error>>> DeleteCollectionAsync(
        System.Guid processId, Filter<ParameterField>[] filters, string? tenantId)
    {
        using var session = await Client.StartSessionAsync();
        session.StartTransaction();

        // A query with no search text, so only the filters decide which parameters are deleted.
        var query = new Query<ParameterField>(null, filters);
        var processFilter = CreateProcessFilter(processId, tenantId);
        var processEntity = await Collection.Find(session, processFilter).FirstOrDefaultAsync();
        if (processEntity is null)
            return TypedResults.Ok(new DeleteCollectionResponse(0));

        var entities = await Collection
            .Aggregate<ParameterAggregationEntity>(session, CreateProjectParametersPipeline(processFilter)
                .Concat(query.AggregateGet<ParameterAggregationEntity, ParameterField>(SearchFields.Parameter, ValueConverters.Parameter)).ToArray())
            .ToListAsync();

        // Removal is by name, so one matched row removes every entry of that name: with two
        // entries named "a" and a filter matching only one, both go but the count returned is 1.
        foreach (var entity in entities)
            processEntity.Persistence.RemoveAll(x => x.ParameterName == entity.ParameterName);

        await Collection.ReplaceOneAsync(session, processFilter, processEntity);
        await session.CommitTransactionAsync();

        return TypedResults.Ok(new DeleteCollectionResponse(entities.Count));
    }

    public async Task<Results<Ok<ParameterModel>, NotFound<Error>, BadRequest<Error>>> GetAsync(
        System.Guid processId,
        string name,
        string? tenantId)
    {
        var processFilter = CreateProcessFilter(processId, tenantId);
        // Read-only, so no session or transaction is used.
        var processEntity = await Collection.Find(processFilter).FirstOrDefaultAsync();
        // The null-conditional makes a missing process and a missing parameter both end in the
        // same 404.
        var entity = processEntity?.Persistence.FirstOrDefault(x => x.ParameterName == name);
        if (entity is null)
            return TypedResults.NotFound(Error.NotFound($"Parameter with process id {processId} and name {name} not found"));

        return TypedResults.Ok(entity.ToModel(processId));
    }

    public async Task<Results<Ok<CreateResponse>, BadRequest<Error>>> CreateAsync(
        System.Guid processId,
        string name,
        ParameterCreateRequest request,
        string? tenantId)
    {
        using var session = await Client.StartSessionAsync();
        session.StartTransaction();

        var processFilter = CreateProcessFilter(processId, tenantId);
        var processEntity = await Collection.Find(session, processFilter).FirstOrDefaultAsync();
        if (processEntity is null)
            return TypedResults.BadRequest(Error.NotFound($"Process instance with process id {processId} not found"));

        // Appended without any uniqueness check on the name.
        var entity = new ParameterEntity(name, request);
        processEntity.Persistence.Add(entity);

        await Collection.ReplaceOneAsync(session, processFilter, processEntity);
        await session.CommitTransactionAsync();

        return TypedResults.Ok(new CreateResponse());
    }

    public async Task<Results<Ok<UpdateResponse>, BadRequest<Error>>> UpdateAsync(
        System.Guid processId,
        string name,
        ParameterUpdateRequest request,
        string? tenantId)
    {
        using var session = await Client.StartSessionAsync();
        session.StartTransaction();

        var processFilter = CreateProcessFilter(processId, tenantId);
        var processEntity = await Collection.Find(session, processFilter).FirstOrDefaultAsync();
        if (processEntity is null)
            return TypedResults.Ok(new UpdateResponse(0));

        // All entries carrying the name are updated and counted, not just the first.
        var parameters = processEntity.Persistence.Where(x => x.ParameterName == name).ToList();
        if (parameters.Count == 0)
            return TypedResults.Ok(new UpdateResponse(0));

        foreach (var parameter in parameters)
        {
            // A null, empty or whitespace name leaves the name unchanged; a null value likewise
            // leaves the stored value, which is kept as a JSON string.
            if (!string.IsNullOrWhiteSpace(request.Name))
                parameter.ParameterName = request.Name;

            if (request.Value is not null)
                parameter.Value = request.Value.ToJsonString();
        }

        await Collection.ReplaceOneAsync(session, processFilter, processEntity);
        await session.CommitTransactionAsync();

        return TypedResults.Ok(new UpdateResponse(parameters.Count));
    }

    public async Task<Results<Ok<DeleteResponse>, BadRequest<Error>>> DeleteAsync(
        System.Guid processId,
        string name,
        string? tenantId)
    {
        using var session = await Client.StartSessionAsync();
        session.StartTransaction();

        var processFilter = CreateProcessFilter(processId, tenantId);
        var processEntity = await Collection.Find(session, processFilter).FirstOrDefaultAsync();
        if (processEntity is null)
            return TypedResults.Ok(new DeleteResponse(0));

        // Matches are copied to a list first because removing from Persistence while enumerating
        // the lazy Where would throw.
        var parameters = processEntity.Persistence.Where(x => x.ParameterName == name).ToList();
        if (parameters.Count == 0)
            return TypedResults.Ok(new DeleteResponse(0));

        foreach (var parameter in parameters)
            processEntity.Persistence.Remove(parameter);

        await Collection.ReplaceOneAsync(session, processFilter, processEntity);
        await session.CommitTransactionAsync();

        return TypedResults.Ok(new DeleteResponse(parameters.Count));
    }

    /// <summary>
    /// For a document with _id P and Persistence holding two parameters, this yields two documents,
    /// each a parameter's fields plus ProcessId P; a process with an empty or missing Persistence
    /// yields none, and a parameter field named ProcessId would override the merged one.
    /// </summary>
    private static BsonDocument[] CreateProjectParametersPipeline(
        FilterDefinition<ProcessEntity> processFilter) =>
    [
        CreateMatchStage(processFilter),
        new BsonDocument("$unwind", "$Persistence"),
        new BsonDocument("$replaceRoot", new BsonDocument
        {
            {
                "newRoot", new BsonDocument("$mergeObjects", new BsonArray
                {
                    new BsonDocument { { "ProcessId", "$_id" } },
                    "$Persistence"
                })
            }
        })
    ];

    /// <summary>
    /// The typed filter is rendered to a plain BsonDocument with the registered serializer so it
    /// can sit in a raw pipeline, with field names mapped as the class map defines.
    /// </summary>
    private static BsonDocument CreateMatchStage(FilterDefinition<ProcessEntity> processFilter) =>
        new("$match",
            processFilter.Render(new RenderArgs<ProcessEntity>
            {
                DocumentSerializer = BsonSerializer.SerializerRegistry.GetSerializer<ProcessEntity>(),
                SerializerRegistry = BsonSerializer.SerializerRegistry
            })
        );

    /// <summary>
    /// Plain equality, so a null tenant matches only documents whose TenantId is null or missing.
    /// </summary>
    private static FilterDefinition<ProcessEntity> CreateTenantFilter(string? tenantId) =>
        Builders<ProcessEntity>.Filter.Eq(p => p.TenantId, tenantId);

    /// <summary>
    /// Both id and tenant must match, so a process of another tenant behaves as if absent.
    /// </summary>
    private static FilterDefinition<ProcessEntity> CreateProcessFilter(System.Guid processId, string? tenantId) =>
        Builders<ProcessEntity>.Filter.And(
            Builders<ProcessEntity>.Filter.Eq(p => p.Id, processId),
            CreateTenantFilter(tenantId)
        );
}
