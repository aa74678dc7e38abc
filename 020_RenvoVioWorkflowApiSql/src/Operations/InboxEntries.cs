/*
 * Serves reads and deletes of inbox entries from the SQL workflow store. Every lookup is limited
 * to the caller's tenant, and every method except search is also limited to one process id. Each
 * method first opens a scope with Configuration.Use, then queries Db, maps entities to models and
 * wraps the result in a typed HTTP result. Collection reads skip the separate count query when no
 * paging is requested.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Api.Operations.Interfaces;
using RenvoVio.Workflow.Api.Sql.Entities;
using RenvoVio.Workflow.Api.Sql.TypeFieldAdapters;

namespace RenvoVio.Workflow.Api.Sql.Operations;

internal class InboxEntries(SqlConfiguration configuration) : IInboxEntries
{
    /// <summary>
    /// A single database object is created with the instance and reused by every call on it.
    /// </summary>
    public WorkflowDatabase Db { get; } = new();
    public SqlConfiguration Configuration { get; } = configuration;

    public async Task<Results<Ok<GetCollectionResponse<InboxEntryModel>>, BadRequest<Error>>> SearchAsync(Query<InboxEntryField> query, string? tenantId)
    {
        // The scope is disposed asynchronously when the method returns, so all the queries below
        // run while it is open.
        await using var _ = Configuration.Use();
        var entities = await Db.InboxEntries.GetByQueryAsync(query, SearchFields.InboxEntry,
            ValueConverters.InboxEntry, ie => ie.TenantId == tenantId);
        var items = entities.Select(entity => entity.ToModel()).ToArray();
        // When Skip and Take are both 0, every match is already loaded, so seven rows give a count
        // of 7 with no second query. With a page such as skip 20 and take 10, the count is
        // computed with the same predicate and reports all matches, not just the page.
        var count = query.Skip == 0 && query.Take == 0
            ? items.Length
            : await Db.InboxEntries.CountByQueryAsync(query, SearchFields.InboxEntry,
                ValueConverters.InboxEntry, ie => ie.TenantId == tenantId);
        return TypedResults.Ok(new GetCollectionResponse<InboxEntryModel>(items, count));
    }

    public async Task<Results<Ok<GetCollectionResponse<InboxEntryModel>>, BadRequest<Error>>> GetCollectionAsync(Guid processId,
        string? search,
        Filter<InboxEntryField>[] filters,
        Sort<InboxEntryField>[]? sorts = null,
        long skip = 0,
        long take = 0,
        string? tenantId = null)
    {
        await using var _ = Configuration.Use();
        // This builds the same Query shape that SearchAsync receives, so paging and counting
        // behave the same way here.
        var query = new Query<InboxEntryField>(search, filters, sorts, skip, take);
        var entities = await Db.InboxEntries.GetByQueryAsync(query, SearchFields.InboxEntry,
            ValueConverters.InboxEntry,
            ie => ie.ProcessId == processId && ie.TenantId == tenantId);
        var items = entities.Select(entity => entity.ToModel()).ToArray();
        var count = query.Skip == 0 && query.Take == 0
            ? items.Length
            : await Db.InboxEntries.CountByQueryAsync(query, SearchFields.InboxEntry,
                ValueConverters.InboxEntry, ie => ie.ProcessId == processId && ie.TenantId == tenantId);
        return TypedResults.Ok(new GetCollectionResponse<InboxEntryModel>(items, count));
    }

    public async Task<Results<Ok<DeleteCollectionResponse>, BadRequest<Error>>> DeleteCollectionAsync(Guid processId,
        Filter<InboxEntryField>[] filters, string? tenantId)
    {
        await using var _ = Configuration.Use();
        // Only filters and the process and tenant predicate apply; search text and paging play no
        // part in a delete.
        var deletedCount = await Db.InboxEntries.DeleteByFiltersAsync(filters, ValueConverters.InboxEntry,
            ie => ie.ProcessId == processId && ie.TenantId == tenantId);
        return TypedResults.Ok(new DeleteCollectionResponse(deletedCount));
    }

    public async Task<Results<Ok<InboxEntryModel>, NotFound<Error>, BadRequest<Error>>> GetAsync(Guid processId, string identityId, string? tenantId)
    {
        await using var _ = Configuration.Use();
        var inboxEntry = await Db.InboxEntries.FirstAsync(ie =>
            ie.ProcessId == processId && ie.IdentityId == identityId && ie.TenantId == tenantId);
        // A null result means no entry matches this process, identity and tenant, so the method
        // answers with NotFound and a message naming both ids.
        return inboxEntry switch
        {
            null => TypedResults.NotFound(
                Error.NotFound($"Inbox entry with process id {processId} and identity id '{identityId}' not found.")),
            _ => TypedResults.Ok(inboxEntry.ToModel())
        };
    }
    
    public async Task<Results<Ok<DeleteResponse>, BadRequest<Error>>> DeleteAsync(Guid processId, string identityId, string? tenantId)
    {
        await using var _ = Configuration.Use();
        // Every matching row is removed, and a count of 0 still returns Ok.
        var deletedCount = await Db.InboxEntries.DeleteAsync(ie =>
            ie.ProcessId == processId && ie.IdentityId == identityId && ie.TenantId == tenantId);
        return TypedResults.Ok(new DeleteResponse(deletedCount));
    }
}
