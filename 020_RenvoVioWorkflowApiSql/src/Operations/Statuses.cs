/*
 * Serves status records for one tenant from SQL storage and wraps them in typed HTTP results. Each
 * method opens a scope through Configuration.Use() that stays open until the method returns. Each
 * then queries Db.Statuses with a tenant condition and maps the entities to StatusModel. The two
 * collection methods follow the same path: fetch the matching page, then compute a total either
 * from a second count query or from the page length.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Api.Operations.Interfaces;
using RenvoVio.Workflow.Api.Sql.Entities;

namespace RenvoVio.Workflow.Api.Sql.Operations;

internal class Statuses : IStatuses
{
    public SqlConfiguration Configuration { get; }
    /// <summary>
    /// Db is created once per Statuses instance and reused by every call on it.
    /// </summary>
    public WorkflowDatabase Db { get; } = new WorkflowDatabase();

    public Statuses(SqlConfiguration configuration)
    {
        Configuration = configuration;
    }

    public async Task<Results<Ok<GetCollectionResponse<StatusModel>>, BadRequest<Error>>> SearchAsync(
        Query<StatusField> query,
        string tenantId)
    {
        // The await using keeps this scope open across both the fetch and any count query below,
        // and disposes it when the method returns.
        await using var context = Configuration.Use();

        var entities = await Db.Statuses.GetByQueryAsync(
            query,
            SearchFields.Status,
            ValueConverters.Status,
            s => s.TenantId == tenantId
        );

        var models = entities
            .Select(entity => entity.ToModel())
            .ToArray();

        int count;

        // A nonzero Skip or Take means the array holds only one page, so the total needs its own
        // count query with the same filters. For example, skip 20 and take 10 may return 10 models
        // while the count reports 57. With both zero, the whole match set was loaded, so its
        // length is the total.
        if (query.Skip != 0 || query.Take != 0)
        {
            count = await Db.Statuses.CountByQueryAsync(
                query,
                SearchFields.Status,
                ValueConverters.Status,
                s => s.TenantId == tenantId
            );
        }
        else
        {
            count = models.Length;
        }

        return TypedResults.Ok(new GetCollectionResponse<StatusModel>(models, count));
    }

    public async Task<Results<Ok<GetCollectionResponse<StatusModel>>, BadRequest<Error>>> GetCollectionAsync(
        string? search,
        Filter<StatusField>[] filters,
        Sort<StatusField>[]? sorts = null,
        long skip = 0,
        long take = 0,
        string? tenantId = null)
    {
        await using var context = Configuration.Use();

        // Building a Query here lets this method follow the same fetch-and-count path as
        // SearchAsync.
        var query = new Query<StatusField>(search, filters, sorts, skip, take);

        var entities = await Db.Statuses.GetByQueryAsync(
            query,
            SearchFields.Status,
            ValueConverters.Status,
            s => s.TenantId == tenantId
        );

        var models = entities
            .Select(entity => entity.ToModel())
            .ToArray();

        int count;

        if (query.Skip != 0 || query.Take != 0)
        {
            count = await Db.Statuses.CountByQueryAsync(
                query,
                SearchFields.Status,
                ValueConverters.Status,
                s => s.TenantId == tenantId
            );
        }
        else
        {
            count = models.Length;
        }

        return TypedResults.Ok(new GetCollectionResponse<StatusModel>(models, count));
    }

    public async Task<Results<Ok<StatusModel>, NotFound<Error>, BadRequest<Error>>> GetAsync(Guid processId, string? tenantId)
    {
        await using var context = Configuration.Use();
        var entity = await Db.Statuses.FirstAsync(s => s.Id == processId && s.TenantId == tenantId);

        // A record that doesn't exist, or whose TenantId differs, gives a 404 response.
        if (entity == null)
        {
            return TypedResults.NotFound(Error.NotFound($"Status with id {processId} not found"));
        }

        return TypedResults.Ok(entity.ToModel());
    }
}
