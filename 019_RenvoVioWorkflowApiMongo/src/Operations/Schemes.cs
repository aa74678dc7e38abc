/*
 * Schemes implements ISchemes over the MongoDB collection "WorkflowScheme". It turns requests into
 * SchemeEntity documents and stored entities back into SchemeModel results. Every read, count,
 * update and delete is narrowed by an equality match on TenantId, so callers only see documents
 * stamped with the same tenant value. UpdateAsync assembles Set operations from whichever request
 * fields are non-null and keeps the serialized Scheme and the simplified Tags field consistent. It
 * opens a transaction only when tags arrive without a scheme, because that case reads the stored
 * scheme before writing.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using MongoDB.Driver;
using RenvoVio.Workflow.Api.Mongo.Entities;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Api.Operations.Interfaces;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Error = RenvoVio.Workflow.Api.Models.Error;
using Scheme = RenvoVio.Workflow.Api.Models.Scheme;

namespace RenvoVio.Workflow.Api.Mongo.Operations;

internal class Schemes : ISchemes
{
    /// <summary>
    /// Name passed to Configuration.GetCollection each time Collection is read.
    /// </summary>
    private readonly string _collectionName = "WorkflowScheme";

    public Schemes(MongoConfiguration configuration)
    {
        Configuration = configuration;
    }

    public MongoConfiguration Configuration { get; }
    public global::MongoDB.Driver.MongoClient Client => Configuration.Client;
    public IMongoCollection<SchemeEntity> Collection => Configuration.GetCollection<SchemeEntity>(_collectionName);

    public async Task<Results<Ok<GetCollectionResponse<SchemeModel>>, BadRequest<Error>>> SearchAsync(Query<SchemeField> query, string? tenantId)
    {
        var tenantFilter = CreateTenantFilter(tenantId);
        var entities = await Collection.GetByQueryAsync(query, SearchFields.Scheme, ValueConverters.Scheme, tenantFilter);
        var models = entities.Select(entity => entity.ToModel()).ToArray();
        // Skip and Take both zero is treated as unpaged, so the array length is the total and the
        // count query is skipped. Otherwise a separate count with the same filters gives the full
        // total, e.g. Skip 20 and Take 10 may return 10 models with a count of 57.
        var count = query.Skip == 0 && query.Take == 0 ? models.Length : await Collection.CountByQueryAsync(query, SearchFields.Scheme, ValueConverters.Scheme, tenantFilter);
        return TypedResults.Ok(new GetCollectionResponse<SchemeModel>(models, count));
    }

    public async Task<Results<Ok<GetCollectionResponse<SchemeModel>>, BadRequest<Error>>> GetCollectionAsync(string search, Filter<SchemeField>[] filters, Sort<SchemeField>[]? sorts = null, long skip = 0, long take = 0, string? tenantId = null)
    {
        // Wraps the loose parameters in a Query and then follows the same fetch-and-count path as
        // SearchAsync.
        var query = new Query<SchemeField>(search, filters, sorts, skip, take);
        var tenantFilter = CreateTenantFilter(tenantId);
        var entities = await Collection.GetByQueryAsync(query, SearchFields.Scheme, ValueConverters.Scheme, tenantFilter);
        var models = entities.Select(entity => entity.ToModel()).ToArray();
        var count = query.Skip == 0 && query.Take == 0 ? models.Length : await Collection.CountByQueryAsync(query, SearchFields.Scheme, ValueConverters.Scheme, tenantFilter);
        return TypedResults.Ok(new GetCollectionResponse<SchemeModel>(models, count));
    }

    public async Task<Results<Ok<CreateCollectionResponse>, BadRequest<Error>>> CreateCollectionAsync(SchemeCreateRequestWithCode[] requests, string? tenantId)
    {
        // Each entity is stamped with tenantId by its constructor. The response reports how many
        // entities were built, not a count returned by the server.
        var entities = requests.Select(request => new SchemeEntity(request, tenantId)).ToArray();
        await Collection.InsertManyAsync(entities);
        return TypedResults.Ok(new CreateCollectionResponse(entities.Length));
    }

    public async Task<Results<Ok<DeleteCollectionResponse>, BadRequest<Error>>> DeleteCollectionAsync(Filter<SchemeField>[] filters, string? tenantId)
    {
        // The caller's filters are combined with the tenant filter inside DeleteByFiltersAsync,
        // and the count it returns is passed straight through.
        var count = await Collection.DeleteByFiltersAsync(filters, ValueConverters.Scheme, CreateTenantFilter(tenantId));
        return TypedResults.Ok(new DeleteCollectionResponse(count));
    }

    public async Task<Results<Ok<SchemeModel>, NotFound<Error>, BadRequest<Error>>> GetAsync(string code, string? tenantId)
    {
        // Only the first document matching both code and tenant is returned.
        var entity = await Collection.Find(CreateSchemeFilter(code, tenantId)).FirstOrDefaultAsync();
        if (entity == null)
        {
            return TypedResults.NotFound(Error.NotFound($"Scheme with code '{code}' not found"));
        }

        return TypedResults.Ok(entity.ToModel());
    }

    public async Task<Results<Ok<CreateResponse>, BadRequest<Error>>> CreateAsync(string code, SchemeCreateRequest request, string? tenantId)
    {
        // The code comes from the parameter rather than the request body.
        var entity = new SchemeEntity(code, request, tenantId);
        await Collection.InsertOneAsync(entity);
        return TypedResults.Ok(new CreateResponse());
    }

    public async Task<Results<Ok<UpdateResponse>, BadRequest<Error>>> UpdateAsync(string code, SchemeUpdateRequest request, string? tenantId)
    {
        // Stays null unless the tags-only branch starts a session, and every later session use
        // checks for null.
        IClientSessionHandle? session = null;
        try
        {
            var updates = new List<UpdateDefinition<SchemeEntity>>();
            if (request.Tags != null && request.Scheme == null)
            {
                session = await Client.StartSessionAsync();
                session.StartTransaction();
            }

            // Built from the current code before any update is applied, so a rename through
            // request.Code still targets the existing document.
            var schemeFilter = CreateSchemeFilter(code, tenantId);
            if (!string.IsNullOrWhiteSpace(request.Code))
            {
                updates.Add(Builders<SchemeEntity>.Update.Set(s => s.Code, request.Code));
            }

            if (request.CanBeInlined != null)
            {
                updates.Add(Builders<SchemeEntity>.Update.Set(s => s.CanBeInlined, request.CanBeInlined.Value));
            }

            if (request.InlinedSchemes != null)
            {
                updates.Add(Builders<SchemeEntity>.Update.Set(s => s.InlinedSchemes, request.InlinedSchemes));
            }

            // When a scheme arrives without tags, its own tags are simplified and stored alongside
            // the serialized scheme.
            if (request.Scheme != null && request.Tags == null)
            {
                updates.Add(Builders<SchemeEntity>.Update.Set(s => s.Scheme, request.Scheme.ToSchemaString()));
                updates.Add(Builders<SchemeEntity>.Update.Set(s => s.Tags, request.Scheme.Tags.SimplifyTags()));
            }

            // Tags-only update: the stored scheme is read inside the transaction, its Tags are
            // replaced via a record copy, and it is re-serialized so the Scheme string matches the
            // new Tags field.
            if (request.Tags != null && request.Scheme == null)
            {
                updates.Add(Builders<SchemeEntity>.Update.Set(s => s.Tags, request.Tags.SimplifyTags()));
                var entity = await Collection.Find(session, schemeFilter).FirstOrDefaultAsync();
                if (entity == null)
                {
                    if (session != null)
                    {
                        await session.AbortTransactionAsync();
                    }

                    // The return type has no NotFound case, so a missing document is reported as
                    // BadRequest carrying a NotFound error.
                    return TypedResults.BadRequest(Error.NotFound($"Scheme with code '{code}' not found"));
                }

                var scheme = entity.Scheme.FromSchemaString() with { Tags = request.Tags };
                updates.Add(Builders<SchemeEntity>.Update.Set(s => s.Scheme, scheme.ToSchemaString()));
            }

            // When both are sent, request.Tags override the tags inside request.Scheme in both
            // stored fields.
            if (request.Tags != null && request.Scheme != null)
            {
                updates.Add(Builders<SchemeEntity>.Update.Set(s => s.Tags, request.Tags.SimplifyTags()));
                var scheme = request.Scheme with { Tags = request.Tags };
                updates.Add(Builders<SchemeEntity>.Update.Set(s => s.Scheme, scheme.ToSchemaString()));
            }

            var combinedUpdate = Builders<SchemeEntity>.Update.Combine(updates);
            // Updates every document matching code and tenant. ModifiedCount counts only documents
            // whose values actually changed.
            var result = session == null
                ? await Collection.UpdateManyAsync(schemeFilter, combinedUpdate)
                : await Collection.UpdateManyAsync(session, schemeFilter, combinedUpdate);
            if (session != null)
            {
                await session.CommitTransactionAsync();
            }

            return TypedResults.Ok(new UpdateResponse(result.ModifiedCount));
        }
        catch (Exception)
        {
            // Aborts any open transaction, then rethrows so the caller receives the original
            // exception.
            if (session != null)
            {
                await session.AbortTransactionAsync();
            }

            throw;
        }
        finally
        {
            // Runs on every exit, including the early not-found return, so the session is always
            // released.
            session?.Dispose();
        }
    }

    public async Task<Results<Ok<DeleteResponse>, BadRequest<Error>>> DeleteAsync(string code, string? tenantId)
    {
        var filter = CreateSchemeFilter(code, tenantId);
        // A missing code yields a count of 0 rather than a NotFound result.
        var result = await Collection.DeleteManyAsync(filter);
        return TypedResults.Ok(new DeleteResponse(result.DeletedCount));
    }

    private static FilterDefinition<SchemeEntity> CreateTenantFilter(string? tenantId)
    {
        // Matches TenantId by equality with the given value, including when that value is null.
        return Builders<SchemeEntity>.Filter.Eq(s => s.TenantId, tenantId);
    }

    private static FilterDefinition<SchemeEntity> CreateSchemeFilter(string code, string? tenantId)
    {
        // Both the code and the tenant must match.
        return Builders<SchemeEntity>.Filter.And(Builders<SchemeEntity>.Filter.Eq(s => s.Code, code), CreateTenantFilter(tenantId));
    }
}
