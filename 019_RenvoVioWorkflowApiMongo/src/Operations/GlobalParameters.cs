/*
 * Stores global parameters in a MongoDB collection and serves them as typed HTTP results. Reads,
 * updates and deletes are limited to one tenant by the equality filter from CreateTenantFilter,
 * and creates pass the tenant id into the new entity. Single-item calls find a parameter by type
 * and name within that tenant. List calls hand filtering, sorting and paging to GetByQueryAsync,
 * CountByQueryAsync and DeleteByFiltersAsync, using the global-parameter search fields and value
 * converters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using MongoDB.Driver;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Api.Mongo.Entities;
using RenvoVio.Workflow.Api.Operations.Interfaces;

// ReSharper disable once CheckNamespace
namespace RenvoVio.Workflow.Api.Mongo.Operations;

internal class GlobalParameters : IGlobalParameters
{
    private readonly string _collectionName = "WorkflowGlobalParameter";

    public GlobalParameters(MongoConfiguration configuration)
    {
        Configuration = configuration;
    }

    public MongoConfiguration Configuration { get; }

    /// <summary>
    /// Looks the collection up through the configuration each time it is read, so there is no
    /// cached handle to keep current.
    /// </summary>
    public IMongoCollection<GlobalParameterEntity> Collection =>
        Configuration.GetCollection<GlobalParameterEntity>(_collectionName);

    public async Task<Results<Ok<GetCollectionResponse<GlobalParameterModel>>, BadRequest<Error>>> SearchAsync(
        Query<GlobalParameterField> query, string tenantId)
    {
        // The same tenant filter goes to both the fetch and the count, so the reported total never
        // includes other tenants' entries.
        var tenantFilter = CreateTenantFilter(tenantId);
        var entities = await Collection.GetByQueryAsync(
            query,
            SearchFields.GlobalParameter,
            ValueConverters.GlobalParameter,
            tenantFilter);

        var models = entities.Select(entity => entity.ToModel()).ToArray();

        // With Skip and Take both zero the fetch returns every match, so the array length is the
        // total. Otherwise a second query counts all matches. For example, with Skip 20 and Take
        // 10 at most 10 models come back, but count may report 57.
        var count = query.Skip != 0 || query.Take != 0
            ? await Collection.CountByQueryAsync(
                query,
                SearchFields.GlobalParameter,
                ValueConverters.GlobalParameter,
                tenantFilter)
            : models.Length;

        return TypedResults.Ok(new GetCollectionResponse<GlobalParameterModel>(models, count));
    }

    public async Task<Results<Ok<GetCollectionResponse<GlobalParameterModel>>, BadRequest<Error>>>
        GetCollectionAsync(
            string? search,
            Filter<GlobalParameterField>[] filters,
            Sort<GlobalParameterField>[]? sorts = null,
            long skip = 0,
            long take = 0,
            string? tenantId = null)
    {
        // Packs the separate arguments into a Query and then takes the same fetch-and-count path
        // as SearchAsync.
        var query = new Query<GlobalParameterField>(search, filters, sorts, skip, take);
        var tenantFilter = CreateTenantFilter(tenantId);
        var entities = await Collection.GetByQueryAsync(
            query,
            SearchFields.GlobalParameter,
            ValueConverters.GlobalParameter,
            tenantFilter);

        var models = entities.Select(entity => entity.ToModel()).ToArray();

        var count = query.Skip != 0 || query.Take != 0
            ? await Collection.CountByQueryAsync(
                query,
                SearchFields.GlobalParameter,
                ValueConverters.GlobalParameter,
                tenantFilter)
            : models.Length;

        return TypedResults.Ok(new GetCollectionResponse<GlobalParameterModel>(models, count));
    }

    public async Task<Results<Ok<CreateCollectionResponse>, BadRequest<Error>>> CreateCollectionAsync(
        GlobalParameterCreateRequestWithTypeName[] requests, string? tenantId)
    {
        var entities = requests
            .Select(request => new GlobalParameterEntity(request, tenantId))
            .ToArray();

        await Collection.InsertManyAsync(entities);

        // The count is the length of the array that was sent, not a figure returned by the server.
        return TypedResults.Ok(new CreateCollectionResponse(entities.Length));
    }

    public async Task<Results<Ok<DeleteCollectionResponse>, BadRequest<Error>>> DeleteCollectionAsync(
        Filter<GlobalParameterField>[] filters, string tenantId)
    {
        var deletedCount = await Collection.DeleteByFiltersAsync(
            filters,
            ValueConverters.GlobalParameter,
            CreateTenantFilter(tenantId));

        return TypedResults.Ok(new DeleteCollectionResponse(deletedCount));
    }

    public async Task<Results<Ok<GlobalParameterModel>, NotFound<Error>, BadRequest<Error>>> GetAsync(string type,
        string name, string? tenantId)
    {
        var filter = CreateGlobalParameterFilter(type, name, tenantId);
        // Only the first match is returned if several documents share this type, name and tenant,
        // whereas UpdateAsync and DeleteAsync act on all of them.
        var entity = await Collection.Find(filter).FirstOrDefaultAsync();

        if (entity is null)
            return TypedResults.NotFound(Error.NotFound($"Global parameter with type '{type}' and name '{name}' not found"));

        return TypedResults.Ok(entity.ToModel());
    }

    public async Task<Results<Ok<CreateResponse>, BadRequest<Error>>> CreateAsync(string type, string name,
        GlobalParameterCreateRequest request, string? tenantId)
    {
        var entity = new GlobalParameterEntity(type, name, request, tenantId);

        await Collection.InsertOneAsync(entity);

        return TypedResults.Ok(new CreateResponse());
    }

    public async Task<Results<Ok<UpdateResponse>, BadRequest<Error>>> UpdateAsync(string type, string name,
        GlobalParameterUpdateRequest request, string? tenantId)
    {
        // Builds a partial update: a blank Type or Name and a null Value leave those fields as
        // they are.
        var updates = new List<UpdateDefinition<GlobalParameterEntity>>();

        if (!string.IsNullOrWhiteSpace(request.Type))
            updates.Add(Builders<GlobalParameterEntity>.Update.Set(gp => gp.Type, request.Type));

        if (!string.IsNullOrWhiteSpace(request.Name))
            updates.Add(Builders<GlobalParameterEntity>.Update.Set(gp => gp.Name, request.Name));

        if (request.Value is not null)
            updates.Add(Builders<GlobalParameterEntity>.Update.Set(gp => gp.Value,
                Converter.ToJsonString(request.Value)));

        var update = Builders<GlobalParameterEntity>.Update.Combine(updates);

        var result = await Collection.UpdateManyAsync(CreateGlobalParameterFilter(type, name, tenantId), update);

        // ModifiedCount counts only documents that actually changed, so a match whose fields
        // already held these values is not counted.
        return TypedResults.Ok(new UpdateResponse(result.ModifiedCount));
    }

    public async Task<Results<Ok<DeleteResponse>, BadRequest<Error>>> DeleteAsync(string type, string name,
        string? tenantId)
    {
        // Removes every document matching type, name and tenant, and the response reports how many
        // were removed.
        var result = await Collection.DeleteManyAsync(CreateGlobalParameterFilter(type, name, tenantId));
        return TypedResults.Ok(new DeleteResponse(result.DeletedCount));
    }

    private static FilterDefinition<GlobalParameterEntity> CreateGlobalParameterFilter(string type, string name,
        string? tenantId)
    {
        return Builders<GlobalParameterEntity>.Filter.And(
            Builders<GlobalParameterEntity>.Filter.Eq(gp => gp.Type, type),
            Builders<GlobalParameterEntity>.Filter.Eq(gp => gp.Name, name),
            CreateTenantFilter(tenantId)
        );
    }

    private static FilterDefinition<GlobalParameterEntity> CreateTenantFilter(string? tenantId)
    {
        // In MongoDB, equality with null matches documents whose TenantId is null or missing. A
        // null tenant therefore sees only untenanted parameters, not all of them.
        return Builders<GlobalParameterEntity>.Filter.Eq(gp => gp.TenantId, tenantId);
    }
}
