/*
 * Stores and queries workflow timers in SQL, always scoped to a process id and a tenant id. Each
 * public method opens a context from Configuration, runs its queries against Db.Timers, and turns
 * the outcome into a typed HTTP result. The two create methods first check that the parent process
 * exists for the tenant. The two listing methods use the page length as the total unless paging is
 * requested, in which case they run a second count query.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using RenvoVio.DataEngine;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Api.Sql.Entities;

namespace RenvoVio.Workflow.Api.Sql.Operations;

using RenvoVio.Workflow.Api.Operations.Interfaces;
internal class Timers : ITimers
{
    /// <summary>
    /// A new WorkflowDatabase is created per Timers instance; its table accessors are used only
    /// while a context from Configuration is open.
    /// </summary>
    public WorkflowDatabase Db { get; } = new();

    public Timers(SqlConfiguration configuration)
    {
        Configuration = configuration;
    }

    public SqlConfiguration Configuration { get; }

    public async Task<Results<Ok<GetCollectionResponse<TimerModel>>, BadRequest<Error>>> SearchAsync(Query<TimerField> query, string? tenantId)
    {
        // The context is disposed asynchronously when the method returns, so every database call
        // below runs inside it.
        await using var context = Configuration.Use();

        var response = await Db.Timers.GetByQueryAsync(query, SearchFields.Timer, ValueConverters.Timer, t => t.TenantId == tenantId);

        var models = response.Select(entity => entity.ToModel()).ToArray();

        var count = models.Length;

        // With skip and take both zero the query returned every match, so the array length is the
        // total; otherwise a separate count is needed, e.g. take 10 over 37 matches yields 10
        // models and a count of 37.
        if (query.Skip != 0 || query.Take != 0)
        {
            count = await Db.Timers.CountByQueryAsync(query, SearchFields.Timer, ValueConverters.Timer, t => t.TenantId == tenantId);
        }

        return TypedResults.Ok(new GetCollectionResponse<TimerModel>(models, count));
    }

    public async Task<Results<Ok<GetCollectionResponse<TimerModel>>, BadRequest<Error>>> GetCollectionAsync(Guid processId, string? search, Filter<TimerField>[]? filters, Sort<TimerField>[]? sorts = null, long skip = 0, long take = 0, string? tenantId = null)
    {
        await using var context = Configuration.Use();

        // The loose parameters are packed into the same Query type SearchAsync takes, so paging
        // and counting follow the same rule.
        var query = new Query<TimerField>(search, filters, sorts, skip, take);

        // Unlike SearchAsync, the predicate also restricts rows to the given process.
        var response = await Db.Timers.GetByQueryAsync(query, SearchFields.Timer, ValueConverters.Timer, t => t.ProcessId == processId && t.TenantId == tenantId);

        var models = response.Select(entity => entity.ToModel()).ToArray();

        var count = models.Length;

        if (query.Skip != 0 || query.Take != 0)
        {
            count = await Db.Timers.CountByQueryAsync(query, SearchFields.Timer, ValueConverters.Timer, t => t.ProcessId == processId && t.TenantId == tenantId);
        }

        return TypedResults.Ok(new GetCollectionResponse<TimerModel>(models, count));
    }

    public async Task<Results<Ok<CreateCollectionResponse>, BadRequest<Error>>> CreateCollectionAsync(Guid processId, TimerCreateRequestWithName[] requests, string? tenantId)
    {
        await using var context = Configuration.Use();
        // A missing process yields BadRequest carrying a NotFound error, not a 404, so no timers
        // are inserted for a process absent from this tenant.
        if (!await ProcessExistsAsync(processId, tenantId))
        {
            return TypedResults.BadRequest(Error.NotFound($"Process instance with process id {processId} not found"));
        }

        // Every entity gets the same processId and tenantId; the count from InsertAsync is
        // reported as returned, without comparing it to requests.Length.
        var entities = requests.Select(request => new TimerEntity(processId, request, tenantId)).ToArray();
        var count = await Db.Timers.InsertAsync(entities);
        return TypedResults.Ok(new CreateCollectionResponse(count));
    }

    public async Task<Results<Ok<DeleteCollectionResponse>, BadRequest<Error>>> DeleteCollectionAsync(Guid processId, Filter<TimerField>[] filters, string? tenantId)
    {
        await using var context = Configuration.Use();
        // The filters are passed together with the process-and-tenant predicate; the number of
        // deleted rows is returned even when it is zero.
        var count = await Db.Timers.DeleteByFiltersAsync(filters, ValueConverters.Timer, t => t.ProcessId == processId && t.TenantId == tenantId);
        return TypedResults.Ok(new DeleteCollectionResponse(count));
    }

    public async Task<Results<Ok<TimerModel>, NotFound<Error>, BadRequest<Error>>> GetAsync(Guid processId, string name, string? tenantId)
    {
        await using var context = Configuration.Use();
        var response = await Db.Timers.FirstAsync(t => t.ProcessId == processId && t.Name == name && t.TenantId == tenantId);
        // A null result from FirstAsync means no timer matched the process, name and tenant.
        if (response == null)
        {
            return TypedResults.NotFound(Error.NotFound($"Timer with process id {processId} and name {name} not found"));
        }

        return TypedResults.Ok(response.ToModel());
    }

    public async Task<Results<Ok<CreateResponse>, BadRequest<Error>>> CreateAsync(Guid processId, string name, TimerCreateRequest request, string? tenantId)
    {
        await using var context = Configuration.Use();
        if (!await ProcessExistsAsync(processId, tenantId))
        {
            return TypedResults.BadRequest(Error.NotFound($"Process instance with process id {processId} not found"));
        }

        var entity = new TimerEntity(processId, name, request, tenantId);

        var count = await Db.Timers.InsertAsync(entity);
        // Inserting one entity should affect exactly one row; any other count is reported as
        // InsertFailed.
        if (count != 1)
        {
            return TypedResults.BadRequest(Error.InsertFailed($"Failed to create timer with process id {processId} and name {name}"));
        }

        return TypedResults.Ok(new CreateResponse());
    }

    public async Task<Results<Ok<UpdateResponse>, BadRequest<Error>>> UpdateAsync(Guid processId, string name, TimerUpdateRequest request, string? tenantId)
    {
        await using var context = Configuration.Use();
        // The Where clause locates the row by its current name; Set calls are added only for
        // fields present in the request.
        var query = Db.Timers.Update().Where(t => t.ProcessId == processId && t.Name == name && t.TenantId == tenantId);

        // A null, empty or whitespace name leaves the stored name unchanged, so a rename cannot
        // blank it.
        if (!string.IsNullOrWhiteSpace(request.Name))
        {
            query.Set(t => t.Name, request.Name);
        }

        if (request.NextExecutionDateTime != null)
        {
            query.Set(t => t.NextExecutionDateTime, request.NextExecutionDateTime.Value);
        }

        if (request.Ignore != null)
        {
            query.Set(t => t.Ignore, request.Ignore.Value);
        }

        var count = await query.ExecuteAsync();
        // The count is the number of updated rows; zero, when no timer matched, is still returned
        // as Ok.
        return TypedResults.Ok(new UpdateResponse(count));
    }

    public async Task<Results<Ok<DeleteResponse>, BadRequest<Error>>> DeleteAsync(Guid processId, string name, string? tenantId)
    {
        await using var context = Configuration.Use();
        // As with updates, a zero count for a missing timer still returns Ok rather than NotFound.
        var count = await Db.Timers.DeleteAsync(t => t.ProcessId == processId && t.Name == name && t.TenantId == tenantId);
        return TypedResults.Ok(new DeleteResponse(count));
    }

    private async Task<bool> ProcessExistsAsync(Guid processId, string? tenantId)
    {
        // Runs inside the caller's open context and matches on both process id and tenant id.
        return await Db.Processes.FirstAsync(p => p.Id == processId && p.TenantId == tenantId) != null;
    }
}
