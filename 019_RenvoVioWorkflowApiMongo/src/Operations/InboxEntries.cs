/*
 * Reads and deletes workflow inbox entries in a MongoDB collection and wraps the outcomes as typed
 * HTTP results. Every operation narrows its query by tenant id, and the helper filters at the
 * bottom add the process id, then the identity id, on top of that tenant condition. Listing calls
 * pass the narrowing filter to shared query helpers with the inbox search fields and value
 * converters, then convert entities to models and report a total. Single-entry calls match on
 * process, identity and tenant together.
 */
using System;
using System.Linq;
using MongoDB.Driver;
using System.Threading.Tasks;
using RenvoVio.Workflow.Api.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using RenvoVio.Workflow.Api.Operations.Interfaces;
using RenvoVio.Workflow.Api.Mongo.Entities;

namespace RenvoVio.Workflow.Api.Mongo.Operations;

internal class InboxEntries(MongoConfiguration configuration) : IInboxEntries
{
    public MongoConfiguration Configuration { get; } = configuration;

    /// <summary>
    /// Resolved from the configuration on each access using the collection name below, rather than
    /// stored.
    /// </summary>
    public IMongoCollection<InboxEntryEntity> Collection =>
        Configuration.GetCollection<InboxEntryEntity>(_collectionName);

    private readonly string _collectionName = "WorkflowInbox";

    public async Task<Results<Ok<GetCollectionResponse<InboxEntryModel>>, BadRequest<Error>>> SearchAsync(
        Query<InboxEntryField> query, string tenantId)
    {
        var tenantFilter = CreateTenantFilter(tenantId);

        // The tenant filter goes in as the extra condition, so a search stays inside one tenant
        // whatever the query holds.
        var entities = await Collection.GetByQueryAsync(query, SearchFields.InboxEntry, ValueConverters.InboxEntry,
            tenantFilter);

        var models = entities.Select(entity => entity.ToModel()).ToArray();

        // With skip and take both 0 the returned array's length is used as the total; with, say,
        // skip 20 and take 10 a separate count query runs, so the total does not come from the
        // returned page's size.
        var total = query.Skip != 0 || query.Take != 0
            ? await Collection.CountByQueryAsync(query, SearchFields.InboxEntry, ValueConverters.InboxEntry,
                tenantFilter)
            : models.Length;

        return TypedResults.Ok(new GetCollectionResponse<InboxEntryModel>(models, total));
    }

    public async Task<Results<Ok<GetCollectionResponse<InboxEntryModel>>, BadRequest<Error>>> GetCollectionAsync(
        Guid processId, string search, Filter<InboxEntryField>[] filters, Sort<InboxEntryField>[] sorts = default,
        long skip = 0, long take = 0, string tenantId = default)
    {
        // Packs the loose arguments into the same query shape SearchAsync receives.
        var query = new Query<InboxEntryField>(search, filters, sorts, skip, take);

        var processFilter = CreateInboxEntryFilter(processId, tenantId);

        var entities = await Collection.GetByQueryAsync(query, SearchFields.InboxEntry, ValueConverters.InboxEntry,
            processFilter);

        var models = entities.Select(entity => entity.ToModel()).ToArray();

        var total = query.Skip != 0 || query.Take != 0
            ? await Collection.CountByQueryAsync(query, SearchFields.InboxEntry, ValueConverters.InboxEntry,
                processFilter)
            : models.Length;

        return TypedResults.Ok(new GetCollectionResponse<InboxEntryModel>(models, total));
    }

    public async Task<Results<Ok<DeleteCollectionResponse>, BadRequest<Error>>> DeleteCollectionAsync(Guid processId,
        Filter<InboxEntryField>[] filters, string tenantId)
    {
        var process = CreateInboxEntryFilter(processId, tenantId);

        // Only entries in this process and tenant can be removed; the caller's filters narrow the
        // set further.
        var deletedCount =
            await Collection.DeleteByFiltersAsync(filters, ValueConverters.InboxEntry, process);

        return TypedResults.Ok(new DeleteCollectionResponse(deletedCount));
    }

    public async Task<Results<Ok<InboxEntryModel>, NotFound<Error>, BadRequest<Error>>> GetAsync(Guid processId,
        string identityId, string tenantId)
    {
        var inboxEntryIdentityFilter = CreateInboxEntryIdentityFilter(processId, identityId, tenantId);

        // If several entries share process, identity and tenant, only the first one found is
        // returned.
        var entity = await Collection.Find(inboxEntryIdentityFilter).FirstOrDefaultAsync();
        if (entity == null)
            return TypedResults.NotFound(Error.NotFound(
                $"Inbox entry with process id {processId} and identity id '{identityId}' not found."));

        return TypedResults.Ok(entity.ToModel());
    }

    public async Task<Results<Ok<DeleteResponse>, BadRequest<Error>>> DeleteAsync(Guid processId, string identityId,
        string tenantId)
    {
        // DeleteMany removes every match, so the count can exceed one; no match still gives Ok
        // with a count of 0, unlike the NotFound from GetAsync.
        var result = await Collection.DeleteManyAsync(CreateInboxEntryIdentityFilter(processId, identityId, tenantId));

        return TypedResults.Ok(new DeleteResponse(result.DeletedCount));
    }

    /// <summary>
    /// Base condition for every filter here; the two helpers below join it to further conditions
    /// with And.
    /// </summary>
    private static FilterDefinition<InboxEntryEntity> CreateTenantFilter(string tenantId)
    {
        var tenantFilter = Builders<InboxEntryEntity>.Filter.Eq(i => i.TenantId, tenantId);
        return tenantFilter;
    }

    private static FilterDefinition<InboxEntryEntity> CreateInboxEntryFilter(Guid processId, string tenantId)
    {
        var inboxEntryFilter = Builders<InboxEntryEntity>.Filter
            .And(
                Builders<InboxEntryEntity>.Filter.Eq(i => i.ProcessId, processId),
                CreateTenantFilter(tenantId));
        return inboxEntryFilter;
    }

    private static FilterDefinition<InboxEntryEntity> CreateInboxEntryIdentityFilter(Guid processId, string identityId,
        string tenantId)
    {
        var process = Builders<InboxEntryEntity>.Filter
            .And(
                Builders<InboxEntryEntity>.Filter.Eq(i => i.ProcessId, processId),
                Builders<InboxEntryEntity>.Filter.Eq(i => i.IdentityId, identityId),
                CreateTenantFilter(tenantId));
        return process;
    }
}
