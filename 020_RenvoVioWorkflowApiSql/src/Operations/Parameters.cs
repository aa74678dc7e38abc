/*
 * Provides search, create, read, update and delete for parameters that belong to process
 * instances, always filtered by tenant. Each public method opens a scope from Configuration, runs
 * its work through Db.Parameters with a predicate on process id and/or tenant id, and maps the
 * stored entities to models. Both create paths first confirm through ProcessExistsAsync that the
 * owning process exists in the same tenant. Outcomes are returned as typed HTTP results, and a
 * missing process is reported as a BadRequest that carries a NotFound error.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using RenvoVio.DataEngine;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Api.Operations.Interfaces;
using RenvoVio.Workflow.Api.Sql.Entities;
using System.Linq.Expressions;

namespace RenvoVio.Workflow.Api.Sql.Operations;

internal class Parameters : IParameters
{
    /// <summary>
    /// Each instance builds its own database object, whose Parameters and Processes members are
    /// used for every read and write below.
    /// </summary>
    public WorkflowDatabase Db { get; } = new();

    public Parameters(SqlConfiguration configuration)
    {
        Configuration = configuration;
    }

    public SqlConfiguration Configuration { get; }

    public async Task<Results<Ok<GetCollectionResponse<ParameterModel>>, BadRequest<Error>>> SearchAsync(Query<ParameterField> query, string? tenantId)
    {
        // Every method opens this scope before touching Db and holds it with await using until the
        // method returns.
        await using var context = Configuration.Use();

        // The lambda limits the query to the given tenant, on top of whatever search text, filters
        // and sorts the query carries.
        var entities = await Db.Parameters.GetByQueryAsync(query, SearchFields.Parameter, ValueConverters.Parameter, p =>
            p.TenantId == tenantId);
        var models = entities.Select(entity => entity.ToModel()).ToArray();
        // When Skip and Take are both zero, the query is treated as unpaged, so the loaded rows
        // are the total. Otherwise a second count query with the same predicate supplies the
        // total. For example, skip 20 and take 10 returns up to 10 models while count might be 57.
        var count = query.Skip == 0 && query.Take == 0
            ? models.Length
            : (int)await Db.Parameters.CountByQueryAsync(query, SearchFields.Parameter, ValueConverters.Parameter, p =>
                p.TenantId == tenantId);

        return TypedResults.Ok(new GetCollectionResponse<ParameterModel>(models, count));
    }

    public async Task<Results<Ok<GetCollectionResponse<ParameterModel>>, BadRequest<Error>>> GetCollectionAsync(Guid processId, 
        string? search,
        Filter<ParameterField>[] filters,
        Sort<ParameterField>[]? sorts = null,
        long skip = 0,
        long take = 0,
        string tenantId = null!)
    {
        await using var context = Configuration.Use();

        // The loose arguments are packed into a Query so the same paging and count rule as in
        // SearchAsync applies.
        var query = new Query<ParameterField>(search, filters, sorts, skip, take);
        var entities = await Db.Parameters.GetByQueryAsync(query, SearchFields.Parameter, ValueConverters.Parameter, p =>
            p.ProcessId == processId &&
            p.TenantId == tenantId);
        var models = entities.Select(entity => entity.ToModel()).ToArray();
        var count = query.Skip == 0 && query.Take == 0
            ? models.Length
            : (int)await Db.Parameters.CountByQueryAsync(query, SearchFields.Parameter, ValueConverters.Parameter, p =>
                p.ProcessId == processId &&
                p.TenantId == tenantId);

        return TypedResults.Ok(new GetCollectionResponse<ParameterModel>(models, count));
    }

    public async Task<Results<Ok<CreateCollectionResponse>, BadRequest<Error>>> CreateCollectionAsync(Guid processId, ParameterCreateRequestWithName[] requests, string? tenantId)
    {
        await using var context = Configuration.Use();

        // The process is checked in the same tenant, so a process that exists only under another
        // tenant is treated as missing.
        if (!await ProcessExistsAsync(processId, tenantId))
            return TypedResults.BadRequest(Error.NotFound($"Process instance with process id {processId} not found"));

        var entities = requests.Select(request => new ParameterEntity(processId, request, tenantId)).ToArray();
        // The reported count comes from InsertAsync and is not compared with requests.Length.
        var count = await Db.Parameters.InsertAsync(entities);

        return TypedResults.Ok(new CreateCollectionResponse(count));
    }

    public async Task<Results<Ok<DeleteCollectionResponse>, BadRequest<Error>>> DeleteCollectionAsync(Guid processId, Filter<ParameterField>[] filters, string tenantId)
    {
        await using var context = Configuration.Use();

        // Only rows of this process and tenant are deleted, and the result is Ok even when the
        // count is zero.
        var count = await Db.Parameters.DeleteByFiltersAsync(filters, ValueConverters.Parameter, p => p.ProcessId == processId && p.TenantId == tenantId);

        return TypedResults.Ok(new DeleteCollectionResponse(count));
    }

    public async Task<Results<Ok<ParameterModel>, NotFound<Error>, BadRequest<Error>>> GetAsync(Guid processId, string name, string? tenantId)
    {
        await using var context = Configuration.Use();

        var parameter = await Db.Parameters.FirstAsync(p => p.ProcessId == processId && p.ParameterName == name && p.TenantId == tenantId);
        // A null from FirstAsync means no parameter matched process, name and tenant.
        return parameter == null
            ? TypedResults.NotFound(Error.NotFound($"Parameter with process id {processId} and name {name} not found"))
            : TypedResults.Ok(parameter.ToModel());
    }

    public async Task<Results<Ok<CreateResponse>, BadRequest<Error>>> CreateAsync(Guid processId, string name, ParameterCreateRequest request, string? tenantId)
    {
        await using var context = Configuration.Use();

        if (!await ProcessExistsAsync(processId, tenantId))
            return TypedResults.BadRequest(Error.NotFound($"Process instance with process id {processId} not found"));

        var entity = new ParameterEntity(processId, name, request, tenantId);
        var result = await Db.Parameters.InsertAsync(entity);

        // A single-entity insert counts as successful only when exactly one row is reported.
        return result == 1
            ? TypedResults.Ok(new CreateResponse())
            : TypedResults.BadRequest(Error.InsertFailed($"Failed to create parameter with process id {processId} and name {name}"));
    }

    public async Task<Results<Ok<UpdateResponse>, BadRequest<Error>>> UpdateAsync(Guid processId, string name, ParameterUpdateRequest request, string? tenantId)
    {
        await using var context = Configuration.Use();

        var update = Db.Parameters.Update()
            .Where(p => p.ProcessId == processId && p.ParameterName == name && p.TenantId == tenantId);

        // Only fields present in the request are set. A blank or whitespace name keeps the old
        // name, and a null value keeps the stored JSON.
        if (!string.IsNullOrWhiteSpace(request.Name))
            update.Set(p => p.ParameterName, request.Name);

        if (request.Value != null)
            update.Set(p => p.Value, request.Value.ToJsonString());

        var count = await update.ExecuteAsync();

        // A count of zero, for example when no parameter has this name, still yields Ok.
        return TypedResults.Ok(new UpdateResponse(count));
    }

    public async Task<Results<Ok<DeleteResponse>, BadRequest<Error>>> DeleteAsync(Guid processId, string name, string? tenantId)
    {
        await using var context = Configuration.Use();

        var count = await Db.Parameters.DeleteAsync(p => p.ProcessId == processId && p.ParameterName == name && p.TenantId == tenantId);
        // Deleting a parameter that does not exist returns Ok with a count of zero.
        return TypedResults.Ok(new DeleteResponse(count));
    }

    private async Task<bool> ProcessExistsAsync(Guid processId, string? tenantId)
    {
        return (await Db.Processes.FirstAsync(p => p.Id == processId && p.TenantId == tenantId)) != null;
    }
}
