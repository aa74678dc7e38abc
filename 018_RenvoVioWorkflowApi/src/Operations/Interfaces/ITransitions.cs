/*
 * Declares read and delete operations on a process's transitions, with no create or update
 * members. A single transition is addressed by a Guid id rather than by a name, and results use
 * the same Ok or BadRequest union.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using RenvoVio.Workflow.Api.Models;

namespace RenvoVio.Workflow.Api.Operations.Interfaces;
internal interface ITransitions
{
    Task<Results<Ok<GetCollectionResponse<TransitionModel>>, BadRequest<Error>>> SearchAsync(Query<TransitionField> query, string tenantId);
    /// <summary>
    /// This has the same optional sort, skip, take and tenant defaults as the timer collection
    /// call.
    /// </summary>
    Task<Results<Ok<GetCollectionResponse<TransitionModel>>, BadRequest<Error>>> GetCollectionAsync(Guid processId, string search, Filter<TransitionField>[] filters, Sort<TransitionField>[] sorts = null, long skip = 0, long take = 0, string tenantId = null);
    Task<Results<Ok<DeleteCollectionResponse>, BadRequest<Error>>> DeleteCollectionAsync(Guid processId, Filter<TransitionField>[] filters, string tenantId);
    Task<Results<Ok<TransitionModel>, NotFound<Error>, BadRequest<Error>>> GetAsync(Guid processId, Guid id, string tenantId);
    Task<Results<Ok<DeleteResponse>, BadRequest<Error>>> DeleteAsync(Guid processId, Guid id, string tenantId);
}
