/*
 * Serves transition history records from a MongoDB collection as typed HTTP results, scoping each
 * read, count and delete by tenant and, outside SearchAsync, also by process id. Both list reads
 * follow one pattern: they fetch entities through the query helpers with the transition search
 * fields and value converters, map them to models, and then work out a total count. Single-item
 * reads and deletes build an exact filter on process id, transition id and tenant. The collection
 * handle is resolved from the configuration on each access.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using RenvoVio.Workflow.Api.Operations.Interfaces;
using Microsoft.AspNetCore.Http;
using MongoDB.Bson;
using MongoDB.Driver;
using RenvoVio.Workflow.Api.Models;
using BadRequest = Microsoft.AspNetCore.Http.HttpResults.BadRequest<RenvoVio.Workflow.Api.Models.Error>;
using NotFound = Microsoft.AspNetCore.Http.HttpResults.NotFound<RenvoVio.Workflow.Api.Models.Error>;
using Ok = Microsoft.AspNetCore.Http.HttpResults.Ok<RenvoVio.Workflow.Api.Models.GetCollectionResponse<RenvoVio.Workflow.Api.Models.TransitionModel>>;
using Results = Microsoft.AspNetCore.Http.HttpResults.Results<Microsoft.AspNetCore.Http.HttpResults.Ok<RenvoVio.Workflow.Api.Models.GetCollectionResponse<RenvoVio.Workflow.Api.Models.TransitionModel>>, Microsoft.AspNetCore.Http.HttpResults.BadRequest<RenvoVio.Workflow.Api.Models.Error>>;
using Entity = RenvoVio.Workflow.Api.Mongo.Entities.TransitionEntity;
using Field = RenvoVio.Workflow.Api.Models.TransitionField;
using DeleteCollectionResults = Microsoft.AspNetCore.Http.HttpResults.Results<Microsoft.AspNetCore.Http.HttpResults.Ok<RenvoVio.Workflow.Api.Models.DeleteCollectionResponse>, Microsoft.AspNetCore.Http.HttpResults.BadRequest<RenvoVio.Workflow.Api.Models.Error>>;
using DeleteResults = Microsoft.AspNetCore.Http.HttpResults.Results<Microsoft.AspNetCore.Http.HttpResults.Ok<RenvoVio.Workflow.Api.Models.DeleteResponse>, Microsoft.AspNetCore.Http.HttpResults.BadRequest<RenvoVio.Workflow.Api.Models.Error>>;
using GetResults = Microsoft.AspNetCore.Http.HttpResults.Results<Microsoft.AspNetCore.Http.HttpResults.Ok<RenvoVio.Workflow.Api.Models.TransitionModel>, Microsoft.AspNetCore.Http.HttpResults.NotFound<RenvoVio.Workflow.Api.Models.Error>, Microsoft.AspNetCore.Http.HttpResults.BadRequest<RenvoVio.Workflow.Api.Models.Error>>;

namespace RenvoVio.Workflow.Api.Mongo.Operations;

internal class Transitions(MongoConfiguration configuration) : ITransitions
{
    /// <summary>
    /// Every operation in this class targets this one collection name.
    /// </summary>
    private readonly string _collectionName = "WorkflowProcessTransitionHistory";
    public MongoConfiguration Configuration { get; } = configuration;
    /// <summary>
    /// Resolved through the configuration on each access, so no collection handle is held between
    /// calls.
    /// </summary>
    public IMongoCollection<Entity> Collection
        => Configuration.GetCollection<Entity>(_collectionName);

    public async Task<Results> SearchAsync(
        Query<Field> query,
        string tenantId)
    {
        // Search is limited only by tenant, so it spans every process of that tenant.
        var tenantFilter = CreateTenantFilter(tenantId);
        var entities = await Collection.GetByQueryAsync(
            query,
            SearchFields.Transition,
            ValueConverters.Transition,
            tenantFilter,
            null);
        var models =
            entities.Select(entity => entity.ToModel())
                .ToArray();

        // When Skip and Take are both zero, the length of the fetched array serves as the total.
        // Otherwise a separate CountByQueryAsync call with the same query, fields, converters and
        // tenant filter supplies the total, which can differ from the number of models on the
        // page.
        var count = query.Skip == 0 && query.Take == 0
            ? models.Length
            : await Collection.CountByQueryAsync(
                query,
                SearchFields.Transition,
                ValueConverters.Transition,
                tenantFilter,
                null);

        return TypedResults.Ok(
            new GetCollectionResponse<TransitionModel>(models, count));
    }

    public async Task<Results> GetCollectionAsync(
        Guid processId,
        string search,
        Filter<Field>[] filters,
        Sort<Field>[]? sorts = null,
        long skip = 0,
        long take = 0,
        string? tenantId = null)
    {
        // Packs the loose arguments into a Query so the same helpers as SearchAsync apply; null
        // sorts and zero skip or take pass through unchanged.
        var query = new Query<Field>(search, filters, sorts, skip, take);
        // Restricts results to one process within the tenant, on top of any filters the query
        // itself adds.
        var processFilter = CreateTransitionFilter(processId, tenantId);
        var entities = await Collection.GetByQueryAsync(
            query,
            SearchFields.Transition,
            ValueConverters.Transition,
            processFilter,
            null);
        var models =
            entities.Select(entity => entity.ToModel())
                .ToArray();

        // Uses the same count rule as SearchAsync: if both paging values are zero, the page length
        // is the total.
        var count = query.Skip == 0 && query.Take == 0
            ? models.Length
            : await Collection.CountByQueryAsync(
                query,
                SearchFields.Transition,
                ValueConverters.Transition,
                processFilter,
                null);

        return TypedResults.Ok(
            new GetCollectionResponse<TransitionModel>(models, count));
    }

    /// <summary>
    /// Deletes the transitions matching the caller's filters inside this process and tenant, and
    /// wraps whatever count DeleteByFiltersAsync returns in an Ok result.
    /// </summary>
    public async Task<DeleteCollectionResults> DeleteCollectionAsync(
        Guid processId,
        Filter<Field>[] filters,
        string? tenantId)
        => TypedResults.Ok(
            new DeleteCollectionResponse(await Collection
                .DeleteByFiltersAsync(
                    filters,
                    ValueConverters.Transition,
                    CreateTransitionFilter(processId, tenantId),
                    null)));

    public async Task<GetResults> GetAsync(Guid processId, Guid id, string? tenantId)
    {
        // Matches on process id as well as transition id, so an id that belongs to another process
        // or tenant yields NotFound.
        var filter = CreateTransitionIdFilter(processId, id, tenantId);
        var entity = await Collection
            .Find(filter)
            .FirstOrDefaultAsync();

        if (entity == null)
        {
            return TypedResults.NotFound(Error.NotFound($"Transition with id {id} and process id {processId} not found"));
        }

        return TypedResults.Ok(entity.ToModel());
    }

    public async Task<DeleteResults> DeleteAsync(Guid processId, Guid id, string? tenantId)
    {
        var filter = CreateTransitionIdFilter(processId, id, tenantId);
        // If nothing matched, DeletedCount is 0 and the result is still Ok rather than NotFound.
        var result = await Collection.DeleteManyAsync(filter);
        return TypedResults.Ok(new DeleteResponse(result.DeletedCount));
    }

    /// <summary>
    /// A null tenantId matches documents whose TenantId is null or missing, following MongoDB's
    /// usual equality-with-null behaviour.
    /// </summary>
    private static FilterDefinition<Entity> CreateTenantFilter(string? tenantId) =>
        Builders<Entity>.Filter
            .Eq(t => t.TenantId, tenantId);

    private static FilterDefinition<Entity> CreateTransitionFilter(
        Guid processId,
        string? tenantId) =>
        Builders<Entity>.Filter
            .And(
                Builders<Entity>.Filter.Eq(t => t.ProcessId, processId),
                CreateTenantFilter(tenantId));

    private static FilterDefinition<Entity> CreateTransitionIdFilter(
        Guid processId,
        Guid id,
        string? tenantId) =>
        Builders<Entity>.Filter
            .And(
                Builders<Entity>.Filter.Eq(t => t.ProcessId, processId),
                Builders<Entity>.Filter.Eq(t => t.Id, id),
                CreateTenantFilter(tenantId));
}
