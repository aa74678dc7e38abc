/*
 * Serves runtime lookups from the SQL store as typed HTTP results. GetCollectionAsync packs its
 * arguments into a query for SearchAsync, which maps entities to models and adds a total count.
 * Each data call opens a scope with Configuration.Use() before touching Db and disposes it on
 * return.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http.HttpResults;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Api.Operations.Interfaces;
using RenvoVio.Workflow.Api.Sql.Entities;

namespace RenvoVio.Workflow.Api.Sql.Operations;

internal class Runtimes(SqlConfiguration configuration) : IRuntimes
{
    public SqlConfiguration Configuration { get; } = configuration;

    public WorkflowDatabase Db { get; } = new WorkflowDatabase();
    
    public async Task<Results<Ok<GetCollectionResponse<RuntimeModel>>, BadRequest<Error>>> SearchAsync(Query<RuntimeField> query)
    {
        await using var context = Configuration.Use();

        var result = await Db.Runtimes.GetByQueryAsync(query, SearchFields.Runtime, ValueConverters.Runtime);

        var entity = result.Select(entity => entity.ToModel()).ToArray();
        // With Skip and Take both zero, the fetched array's length is used as the total; any
        // nonzero value, e.g. Skip 10 with Take 0, runs a separate count using the same query.
        var count = query.Skip != 0 || query.Take != 0
            ? await Db.Runtimes.CountByQueryAsync(query, SearchFields.Runtime, ValueConverters.Runtime)
            : entity.Length;

        return TypedResults.Ok(new GetCollectionResponse<RuntimeModel>(entity, count));
    }

    public async Task<Results<Ok<GetCollectionResponse<RuntimeModel>>, BadRequest<Error>>> GetCollectionAsync(
        string? search, Filter<RuntimeField>[]? filters, Sort<RuntimeField>[]? sorts = null, long skip = 0,
        long take = 0)
    {
        return await SearchAsync(new Models.Query<RuntimeField>(search, filters, sorts, skip, take));
    }

    public async Task<Results<Ok<RuntimeModel>, NotFound<Error>, BadRequest<Error>>> GetAsync(string id)
    {
        await using var context = Configuration.Use();

        var entity = await Db.Runtimes.FirstAsync(r => r.RuntimeId == id);
        // A missing id returns NotFound with the id in the message instead of throwing.
        if (entity == null)
        {
            return TypedResults.NotFound(Error.NotFound("Runtime with id " + id + " not found"));
        }

        return TypedResults.Ok(entity.ToModel());
    }
}
