/*
 * Serves search, listing, lookup and deletion of workflow transitions, each scoped by tenant and,
 * except for SearchAsync, by process. Every method opens a context from Configuration.Use(), runs
 * one or two calls on Db.Transitions with a predicate built from its arguments, and wraps the
 * outcome in a typed HTTP result. Entities are turned into TransitionModel values with ToModel
 * before they are returned.
 */
using System;
using System.Linq;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Api.Operations.Interfaces;
using System.Linq.Expressions;
using RenvoVio.Workflow.Api.Sql.Entities;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Query = RenvoVio.Workflow.Api.Models.Query<RenvoVio.Workflow.Api.Models.TransitionField>;
using TransitionEntity = RenvoVio.Workflow.Api.Sql.Entities.TransitionEntity;


namespace RenvoVio.Workflow.Api.Sql.Operations;

internal class Transitions : ITransitions
{
    /// <summary>
    /// Created once per Transitions instance and shared by all its methods.
    /// </summary>
    public WorkflowDatabase Db { get; } = new();
    
    public Transitions(SqlConfiguration configuration) =>
        Configuration = configuration;
    
    public SqlConfiguration Configuration { get; }
    
    public async Task<Results<Ok<GetCollectionResponse<TransitionModel>>, BadRequest<Error>>> SearchAsync(
        Query query, string? tenantId)
    {
        // Disposed asynchronously when the method returns, so the queries below run while it is
        // open.
        await using var context = Configuration.Use();

        // The tenant predicate is passed alongside the query and applies on top of its search,
        // filters, sorts and paging.
        var transitionEntities = await Db.Transitions.GetByQueryAsync(query, SearchFields.Transition,
            ValueConverters.Transition, t => t.TenantId == tenantId);

        var models = transitionEntities.Select(entity => entity.ToModel()).ToArray();

        // When Skip and Take are both 0, the rows already loaded are used as the total; for
        // example 12 loaded rows give a count of 12. Any other paging, such as Skip 20 and Take
        // 10, runs a second count with the same query and predicate, so count is the full number
        // of matches rather than the page length.
        var count = query is { Skip: 0, Take: 0 } ? models.Length : await Db.Transitions.CountByQueryAsync
            (query, SearchFields.Transition, ValueConverters.Transition, t => t.TenantId == tenantId);

        return TypedResults.Ok(new GetCollectionResponse<TransitionModel>(models, count));
    }
    
    public async Task<Results<Ok<GetCollectionResponse<TransitionModel>>, BadRequest<Error>>> GetCollectionAsync(
        Guid processId,
        string? search,
        Filter<TransitionField>[] filters,
        Sort<TransitionField>[]? sorts = null,
        long skip = default,
        long take = default,
        string? tenantId = null)
    {
        await using var context = Configuration.Use();

        // Skip and take default to 0, which leads to the single-query count path below.
        var query = new Query(search, filters, sorts, skip, take);

        var transitionEntities = await Db.Transitions.GetByQueryAsync(query, SearchFields.Transition,
            ValueConverters.Transition, t => t.ProcessId == processId && t.TenantId == tenantId);

        var models = transitionEntities.Select(entity => entity.ToModel()).ToArray();

        var count = query is { Skip: 0, Take: 0 } ? models.Length : await Db.Transitions.CountByQueryAsync
            (query, SearchFields.Transition, ValueConverters.Transition,
                t => t.ProcessId == processId && t.TenantId == tenantId);

        return TypedResults.Ok(new GetCollectionResponse<TransitionModel>(models, count));
    }

    public async Task<Results<Ok<DeleteCollectionResponse>, BadRequest<Error>>> DeleteCollectionAsync(
        Guid processId,
        Filter<TransitionField>[] filters,
        string? tenantId)
    {
        await using var context = Configuration.Use();
        
        // Only filters and the process and tenant predicate decide what is removed; there is no
        // search text or paging here.
        var deleted = await Db.Transitions.DeleteByFiltersAsync
            (filters, ValueConverters.Transition, t => t.ProcessId == processId && t.TenantId == tenantId);

        return TypedResults.Ok(new DeleteCollectionResponse(deleted));
    }

    public async Task<Results<Ok<TransitionModel>, NotFound<Error>, BadRequest<Error>>> GetAsync(Guid processId,
        Guid id, string? tenantId)
    {
        await using var context = Configuration.Use();
        
        var transition = await Db.Transitions.FirstAsync(t =>
            t.ProcessId == processId && t.Id == id && t.TenantId == tenantId);

        // A missing row becomes a 404 whose message names both the transition id and the process
        // id.
        return transition is null
            ? TypedResults.NotFound
                (Error.NotFound($"Transition with id {id} and process id {processId} not found"))
            : TypedResults.Ok(transition.ToModel());
    }

    public async Task<Results<Ok<DeleteResponse>, BadRequest<Error>>> DeleteAsync(Guid processId, Guid id,
        string? tenantId)
    {
        await using var context = Configuration.Use();
        
        var deleted = await Db.Transitions.DeleteAsync(t => t.ProcessId == processId && t.Id == id && t.TenantId == tenantId);
        // Returns Ok with the delete result even when no row matched.
        return TypedResults.Ok(new DeleteResponse(deleted));
    }
}
