/*
 * Implements tenant-scoped reads and writes of global parameters against a SQL database. Each
 * operation first enters the scope returned by `Configuration.Use()`, holds it until the method
 * returns, and then runs one or two statements on `Db.GlobalParameters`. Reads, updates and
 * deletes add the condition that the row's TenantId equals the caller's tenantId, and creates
 * stamp it onto new entities. Each result is wrapped in a typed HTTP result, so the caller gets
 * the affected row count or the mapped models instead of raw entities.
 */
namespace RenvoVio.Workflow.Api.Sql.Operations;

using RenvoVio.Workflow.Api.Operations.Interfaces;
using Converter = Models.Converter;
using Entities;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Models;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Linq.Expressions;

/// <inheritdoc cref="IGlobalParameters" />
internal class GlobalParameters : IGlobalParameters
{
    /// <summary>
    /// Initializes a new instance of the <see cref="GlobalParameters" /> class.
    /// </summary>
    /// <param name="configuration">The configuration.</param>
    public GlobalParameters(SqlConfiguration configuration)
    {
        // The configuration is kept so each operation can open its `Use()` scope. The database
        // object is created per instance by the property initializer instead.
        Configuration = configuration;
    }

    /// <summary>
    /// Gets the database.
    /// </summary>
    public WorkflowDatabase Db { get; } = new ();

    /// <summary>
    /// Gets the configuration.
    /// </summary>
    public SqlConfiguration Configuration { get; }

    /// <inheritdoc />
    public async Task<Results<Ok<GetCollectionResponse<GlobalParameterModel>>, BadRequest<Error>>> SearchAsync(Query<GlobalParameterField> query, string? tenantId)
    {
        // The discard keeps the scope alive until the method returns, across both the fetch and
        // the optional count query.
        await using var _ = Configuration.Use();

        var gps = await Db.GlobalParameters.GetByQueryAsync(
            query,
            SearchFields.GlobalParameter,
            ValueConverters.GlobalParameter,
            gp => gp.TenantId == tenantId);
        var items = gps.Select(entity => entity.ToModel()).ToArray();
        // The total is counted separately only when paging is in use. For example, skip 20 and
        // take 10 may return 10 items, while a second query reports all 57 matches. Without
        // paging, the fetched rows already are the full result, so their length is the total.
        var count = query.Skip != 0 || query.Take != 0
            ? await Db.GlobalParameters.CountByQueryAsync(
                query,
                SearchFields.GlobalParameter,
                ValueConverters.GlobalParameter,
                gp => gp.TenantId == tenantId)
            : items.Length;
        return TypedResults.Ok(new GetCollectionResponse<GlobalParameterModel>(items, count));
    }

    /// <inheritdoc />
    public async Task<Results<Ok<GetCollectionResponse<GlobalParameterModel>>, BadRequest<Error>>> GetCollectionAsync(string? search, Filter<GlobalParameterField>[] filters, Sort<GlobalParameterField>[]? sorts = null, long skip = 0, long take = 0, string? tenantId = null)
    {
        // Same flow as SearchAsync, except that the query is first built from the loose arguments.
        await using var _ = Configuration.Use();

        var query = new Query<GlobalParameterField>(search, filters, sorts, skip, take);
        var gps = await Db.GlobalParameters.GetByQueryAsync(
            query,
            SearchFields.GlobalParameter,
            ValueConverters.GlobalParameter,
            gp => gp.TenantId == tenantId);
        var items = gps.Select(entity => entity.ToModel()).ToArray();
        var count = query.Skip != 0 || query.Take != 0
            ? await Db.GlobalParameters.CountByQueryAsync(
                query,
                SearchFields.GlobalParameter,
                ValueConverters.GlobalParameter,
                gp => gp.TenantId == tenantId)
            : items.Length;
        return TypedResults.Ok(new GetCollectionResponse<GlobalParameterModel>(items, count));
    }

    /// <inheritdoc />
    public async Task<Results<Ok<CreateCollectionResponse>, BadRequest<Error>>> CreateCollectionAsync(GlobalParameterCreateRequestWithTypeName[] requests, string? tenantId)
    {
        await using var _ = Configuration.Use();

        // Each request becomes an entity that carries the caller's tenant, so every row in the
        // batch belongs to one tenant. The response reports the count returned by the single
        // InsertAsync call.
        var gps = requests.Select(request => new GlobalParameterEntity(request, tenantId)).ToArray();
        var affected = await Db.GlobalParameters.InsertAsync(gps);
        return TypedResults.Ok(new CreateCollectionResponse(affected));
    }

    /// <inheritdoc />
    public async Task<Results<Ok<DeleteCollectionResponse>, BadRequest<Error>>> DeleteCollectionAsync(Filter<GlobalParameterField>[] filters, string? tenantId)
    {
        await using var _ = Configuration.Use();

        // The tenant condition is applied together with the filters, so rows of other tenants are
        // not deleted.
        var affected = await Db.GlobalParameters.DeleteByFiltersAsync(filters, ValueConverters.GlobalParameter, gp => gp.TenantId == tenantId);
        return TypedResults.Ok(new DeleteCollectionResponse(affected));
    }

    /// <inheritdoc />
    public async Task<Results<Ok<GlobalParameterModel>, NotFound<Error>, BadRequest<Error>>> GetAsync(string type, string name, string? tenantId)
    {
        await using var _ = Configuration.Use();

        var entity = await Db.GlobalParameters.FirstAsync(gp => gp.Type == type && gp.Name == name && gp.TenantId == tenantId);
        // A null from FirstAsync means no row matched type, name and tenant, and it becomes a 404
        // with an error body.
        return entity == null
            ? TypedResults.NotFound(Error.NotFound($"Global parameter with type '{type}' and name '{name}' not found"))
            : TypedResults.Ok(entity.ToModel());
    }

    /// <inheritdoc />
    public async Task<Results<Ok<CreateResponse>, BadRequest<Error>>> CreateAsync(string type, string name, GlobalParameterCreateRequest request, string? tenantId)
    {
        await using var _ = Configuration.Use();

        var entity = new GlobalParameterEntity(type, name, request, tenantId);
        // Any affected count other than exactly one is reported as an insert failure instead of
        // success.
        return await Db.GlobalParameters.InsertAsync(entity) != 1
            ? TypedResults.BadRequest(Error.InsertFailed($"Failed to create global parameter with type '{type}' and name '{name}'"))
            : TypedResults.Ok(new CreateResponse());
    }

    /// <inheritdoc />
    public async Task<Results<Ok<UpdateResponse>, BadRequest<Error>>> UpdateAsync(string type, string name, GlobalParameterUpdateRequest request, string? tenantId)
    {
        await using var _ = Configuration.Use();

        // The row is matched by its current type and name, so a request can rename either key.
        var query = Db.GlobalParameters.Update().Where(gp => gp.Type == type && gp.Name == name && gp.TenantId == tenantId);
        // Blank or whitespace-only Type and Name are left unchanged instead of being cleared.
        if (!string.IsNullOrWhiteSpace(request.Type))
        {
            query.Set(gp => gp.Type, request.Type);
        }

        if (!string.IsNullOrWhiteSpace(request.Name))
        {
            query.Set(gp => gp.Name, request.Name);
        }

        if (request.Value != null)
        {
            // The value is stored as a JSON string, so any non-null value replaces the stored
            // value.
            query.Set(gp => gp.Value, Converter.ToJsonString(request.Value));
        }

        var affected = await query.ExecuteAsync();
        // Zero affected rows still returns Ok, so the caller must check the count to detect a
        // missing parameter.
        return TypedResults.Ok(new UpdateResponse(affected));
    }

    /// <inheritdoc />
    public async Task<Results<Ok<DeleteResponse>, BadRequest<Error>>> DeleteAsync(string type, string name, string? tenantId)
    {
        await using var _ = Configuration.Use();

        // As with update, a delete that matches nothing returns Ok with zero rather than NotFound.
        var affected = await Db.GlobalParameters.DeleteAsync(gp => gp.Type == type && gp.Name == name && gp.TenantId == tenantId);
        return TypedResults.Ok(new DeleteResponse(affected));
    }
}
