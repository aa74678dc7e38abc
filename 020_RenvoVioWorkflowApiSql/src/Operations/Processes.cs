/*
 * Serves process records from the SQL store, always limited to the caller's tenant: searching,
 * listing, fetching one by id and updating the calendar name. Each method opens a scope with
 * Configuration.Use(), queries Db.Processes with a tenant filter, maps entities to models and
 * wraps them in typed HTTP results.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http.HttpResults;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Api.Operations.Interfaces;
using RenvoVio.Workflow.Api.Sql.Entities;

namespace RenvoVio.Workflow.Api.Sql.Operations;

internal class Processes(SqlConfiguration configuration) : IProcesses
{
    public WorkflowDatabase Db { get; } = new();
    public SqlConfiguration Configuration { get; } = configuration;

    public async Task<Results<Ok<GetCollectionResponse<ProcessModel>>, BadRequest<Error>>> SearchAsync(
        Query<ProcessField> query, string? tenantId)
    {
        // The scope is disposed when the method returns, so it covers both the fetch and the
        // optional count below.
        await using var context = Configuration.Use();
        
        var entities = await Db.Processes.GetByQueryAsync(query, SearchFields.Process, ValueConverters.Process,
            p => p.TenantId == tenantId);
        var models = entities.Select(entity => entity.ToModel()).ToArray();
        // Skip and Take both 0 is treated as unpaged, so the fetched rows are the total and the
        // count query is skipped; with skip 20 and take 10 only one page comes back, so the total
        // needs its own count.
        var total = query.Skip == 0 && query.Take == 0
            ? models.Length
            : await Db.Processes.CountByQueryAsync(query, SearchFields.Process, ValueConverters.Process,
                p => p.TenantId == tenantId);

        return TypedResults.Ok(new GetCollectionResponse<ProcessModel>(models, total));
    }

    public async Task<Results<Ok<GetCollectionResponse<ProcessModel>>, BadRequest<Error>>> GetCollectionAsync(
        string? search, Filter<ProcessField>[]? filters, Sort<ProcessField>[]? sorts = null, long skip = 0,
        long take = 0, string? tenantId = null)
    {
        await using var context = Configuration.Use();

        // Builds the same Query that SearchAsync receives, so both listings take one path.
        var query = new Query<ProcessField>(search, filters, sorts, skip, take);

        var entities = await Db.Processes.GetByQueryAsync(query, SearchFields.Process, ValueConverters.Process,
            p => p.TenantId == tenantId);
        var models = entities.Select(entity => entity.ToModel()).ToArray();
        var total = query.Skip == 0 && query.Take == 0
            ? models.Length
            : await Db.Processes.CountByQueryAsync(query, SearchFields.Process, ValueConverters.Process,
                p => p.TenantId == tenantId);

        return TypedResults.Ok(new GetCollectionResponse<ProcessModel>(models, total));
    }

    public async Task<Results<Ok<ProcessModel>, NotFound<Error>, BadRequest<Error>>> GetAsync(System.Guid id,
        string? tenantId)
    {
        await using var context = Configuration.Use();

        // Matching on tenant as well means an id owned by another tenant gets NotFound.
        var entity = await Db.Processes.FirstAsync(p => p.Id == id && p.TenantId == tenantId);
        return entity is null
            ? TypedResults.NotFound(Error.NotFound($"Process with id {id} not found"))
            : TypedResults.Ok(entity.ToModel());
    }

    public async Task<Results<Ok<UpdateResponse>, BadRequest<Error>>> UpdateAsync(System.Guid id,
        ProcessUpdateRequest request, string? tenantId)
    {
        await using var context = Configuration.Use();

        var update = Db.Processes.Update()
            .Where(p => p.Id == id && p.TenantId == tenantId);
        // With a blank or whitespace CalendarName nothing is set, so 0 is returned without running
        // the update.
        var updated = false;
        if (!string.IsNullOrWhiteSpace(request.CalendarName))
        {
            update.Set(p => p.CalendarName, request.CalendarName);
            updated = true;
        }

        if (!updated)
            return TypedResults.Ok(new UpdateResponse(0));

        var result = await update.ExecuteAsync();
        return TypedResults.Ok(new UpdateResponse(result));
    }
}
