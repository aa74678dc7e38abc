/*
 * Stores and reads schemes in SQL for one tenant at a time, and returns each outcome as a typed
 * HTTP result. Every method opens a scope from Configuration.Use() for the length of the call and
 * does its database work inside it. Reads, updates and deletes filter on TenantId, and inserts put
 * the tenant id into the new entity. UpdateAsync builds one update statement and keeps the stored
 * Scheme and its Tags column in step, whichever of the two the request supplies.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using RenvoVio.DataEngine;
using RenvoVio.DataEngine.Sql;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Api.Sql.Entities;
using RenvoVio.Workflow.Api.Operations.Interfaces;

namespace RenvoVio.Workflow.Api.Sql.Operations;

internal class Schemes(SqlConfiguration configuration) : ISchemes
{
    public SqlConfiguration Configuration { get; } = configuration;
    public WorkflowDatabase Db { get; } = new();

    public async Task<Results<Ok<GetCollectionResponse<SchemeModel>>, BadRequest<Error>>> SearchAsync(
        Query<SchemeField> query, string tenantId)
    {
        // The scope is disposed only when the method returns, so both the query and the optional
        // count query below run inside it.
        await using var context = Configuration.Use();

        var entities = await Db.Schemes.GetByQueryAsync(query, SearchFields.Scheme, ValueConverters.Scheme,
            s => s.TenantId == tenantId);
        var result = entities.Select(entity => entity.ToModel()).ToArray();

        // When Skip and Take are both zero, the array length is used as the total and the second
        // query is skipped. Any other paging runs CountByQueryAsync with the same query and tenant
        // filter. For example, Skip 0 and Take 0 returning 7 rows gives a count of 7, while Skip
        // 10 sends a separate count query.
        var count = query.Skip == 0 && query.Take == 0
            ? result.Length
            : (long)await Db.Schemes.CountByQueryAsync(query, SearchFields.Scheme, ValueConverters.Scheme,
                s => s.TenantId == tenantId);

        return TypedResults.Ok(new GetCollectionResponse<SchemeModel>(result, count));
    }

    public async Task<Results<Ok<GetCollectionResponse<SchemeModel>>, BadRequest<Error>>> GetCollectionAsync(
        string search,
        Filter<SchemeField>[] filters,
        Sort<SchemeField>[] sorts = null,
        long skip = 0,
        long take = 0,
        string tenantId = null)
    {
        await using var context = Configuration.Use();

        // The loose parameters are packed into the same Query type that SearchAsync takes, so both
        // methods page and count the same way.
        var query = new Query<SchemeField>(search, filters, sorts, skip, take);

        var entities = await Db.Schemes.GetByQueryAsync(
            query,
            SearchFields.Scheme,
            ValueConverters.Scheme,
            s => s.TenantId == tenantId);

        var result = entities.Select(entity => entity.ToModel()).ToArray();

        var count = query.Skip == 0 && query.Take == 0
            ? result.Length
            : (long)await Db.Schemes.CountByQueryAsync(query, SearchFields.Scheme, ValueConverters.Scheme,
                s => s.TenantId == tenantId);

        return TypedResults.Ok(new GetCollectionResponse<SchemeModel>(result, count));
    }

    public async Task<Results<Ok<CreateCollectionResponse>, BadRequest<Error>>> CreateCollectionAsync(
        SchemeCreateRequestWithCode[] requests, string tenantId)
    {
        await using var context = Configuration.Use();

        // Each request becomes its own entity stamped with tenantId. The response reports the
        // inserted count that the database call returns.
        var entities =
            requests.Select(request => new SchemeEntity(request, tenantId)).ToArray();
        var inserted = await Db.Schemes.InsertAsync(entities);
        return TypedResults.Ok(new CreateCollectionResponse(inserted));
    }

    public async Task<Results<Ok<DeleteCollectionResponse>, BadRequest<Error>>> DeleteCollectionAsync(
        Filter<SchemeField>[] filters, string tenantId)
    {
        await using var context = Configuration.Use();

        // The tenant predicate is applied on top of the caller's filters, so a filter alone cannot
        // reach other tenants' rows.
        var deleted = await Db.Schemes.DeleteByFiltersAsync(filters, ValueConverters.Scheme, s => s.TenantId == tenantId);
        return TypedResults.Ok(new DeleteCollectionResponse(deleted));
    }

    public async Task<Results<Ok<SchemeModel>, NotFound<Error>, BadRequest<Error>>> GetAsync(string code, string tenantId)
    {
        await using var context = Configuration.Use();

        var entity = await Db.Schemes.FirstAsync(s => s.Code == code && s.TenantId == tenantId);
        // A missing match for this code and tenant becomes a 404 rather than an exception.
        if (entity == null)
            return TypedResults.NotFound(Error.NotFound($"Scheme with code '{code}' not found"));

        return TypedResults.Ok(entity.ToModel());
    }

    public async Task<Results<Ok<CreateResponse>, BadRequest<Error>>> CreateAsync(string code, SchemeCreateRequest request,
        string tenantId)
    {
        await using var context = Configuration.Use();

        var entity = new SchemeEntity(code, request, tenantId);
        var inserted = await Db.Schemes.InsertAsync(entity);
        // Exactly one inserted row counts as success; any other count is reported as InsertFailed.
        return inserted != 1
            ? TypedResults.BadRequest(Error.InsertFailed($"Failed to create scheme with code {code}"))
            : TypedResults.Ok(new CreateResponse());
    }

    public async Task<Results<Ok<UpdateResponse>, BadRequest<Error>>> UpdateAsync(string code, SchemeUpdateRequest request,
        string tenantId)
    {
        // A transaction is opened only for a tags-only update, because that path reads the current
        // row before writing. In every other case this stays null and the null checks below skip
        // commit and rollback.
        ITransaction transaction = null;

        await using var context = Configuration.Use();

        try
        {
            if (request.Tags != null && request.Scheme == null)
            {
                transaction = await Db.Session.BeginTransactionAsync();
            }

            // The Set calls below only add to this statement. Nothing is sent to the database
            // until ExecuteAsync runs.
            var update = Db.Schemes.Update().Where(s => s.Code == code && s.TenantId == tenantId);

            // An empty or whitespace code is ignored rather than written.
            if (!string.IsNullOrWhiteSpace(request.Code))
                update.Set(s => s.Code, request.Code);

            if (request.CanBeInlined.HasValue)
                update.Set(s => s.CanBeInlined, request.CanBeInlined.Value);

            if (request.InlinedSchemes != null)
                update.Set(s => s.InlinedSchemes, request.InlinedSchemes.ToJsonString());

            // With only a scheme supplied, the Tags column is taken from the scheme's own tags so
            // the two columns agree.
            if (request.Scheme != null && request.Tags == null)
            {
                update.Set(s => s.Scheme, request.Scheme.ToSchemaString());
                update.Set(s => s.Tags, request.Scheme.Tags.ToTagString());
            }

            // With only tags supplied, the stored scheme is read and its Tags replaced, and both
            // columns are rewritten with the new tags.
            if (request.Tags != null && request.Scheme == null)
            {
                update.Set(s => s.Tags, request.Tags.ToTagString());

                var previous = await Db.Schemes.FirstAsync(s => s.Code == code && s.TenantId == tenantId);
                if (previous == null)
                {
                    if (transaction != null)
                        await transaction.RollbackAsync();

                    // A missing row here returns BadRequest carrying a not-found error, after the
                    // transaction is rolled back.
                    return TypedResults.BadRequest(Error.NotFound($"Scheme with code '{code}' not found"));
                }

                Scheme scheme = previous.Scheme.FromSchemaString() with { Tags = request.Tags };
                update.Set(s => s.Scheme, scheme.ToSchemaString());
            }

            if (request.Tags != null && request.Scheme != null)
            {
                update.Set(s => s.Tags, request.Tags.ToTagString());

                // When both are supplied, the request's tags override whatever tags the new scheme
                // carries.
                var scheme = request.Scheme with { Tags = request.Tags };
                update.Set(s => s.Scheme, scheme.ToSchemaString());
            }

            var updated = await update.ExecuteAsync();
            if (transaction != null)
                await transaction.CommitAsync();

            return TypedResults.Ok(new UpdateResponse(updated));
        }
        catch (Exception)
        {
            // The rollback runs before the rethrow, and the caller receives the original exception
            // unchanged.
            if (transaction != null)
                await transaction.RollbackAsync();

            throw;
        }
    }

    public async Task<Results<Ok<DeleteResponse>, BadRequest<Error>>> DeleteAsync(string code, string tenantId)
    {
        await using var context = Configuration.Use();

        var deleted = await Db.Schemes.DeleteAsync(s => s.Code == code && s.TenantId == tenantId);

        // Ok is returned whatever the deleted count is, zero included.
        return TypedResults.Ok(new DeleteResponse(deleted));
    }
}
