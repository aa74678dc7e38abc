/*
 * Declares the timer operations of a process, each scoped by a tenant id and returning a typed
 * HTTP result that is either Ok or BadRequest carrying an Error. A single timer is addressed by
 * its process id plus its name, and a group of timers by filters.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using RenvoVio.Workflow.Api.Models;

namespace RenvoVio.Workflow.Api.Operations.Interfaces;
internal interface ITimers
{
    Task<Results<Ok<GetCollectionResponse<TimerModel>>, BadRequest<Error>>> SearchAsync(Query<TimerField> query, string tenantId);
    /// <summary>
    /// Paging and ordering are optional here: sorts default to null, skip and take to zero, and the
    /// tenant id to null, while the other members require a tenant id.
    /// </summary>
    Task<Results<Ok<GetCollectionResponse<TimerModel>>, BadRequest<Error>>> GetCollectionAsync(Guid processId, string search, Filter<TimerField>[] filters, Sort<TimerField>[] sorts = null, long skip = 0, long take = 0, string tenantId = null);
    Task<Results<Ok<CreateCollectionResponse>, BadRequest<Error>>> CreateCollectionAsync(Guid processId, TimerCreateRequestWithName[] requests, string tenantId);
    Task<Results<Ok<DeleteCollectionResponse>, BadRequest<Error>>> DeleteCollectionAsync(Guid processId, Filter<TimerField>[] filters, string tenantId);
    /// <summary>
    /// This is the only member whose result can also be NotFound.
    /// </summary>
    Task<Results<Ok<TimerModel>, NotFound<Error>, BadRequest<Error>>> GetAsync(Guid processId, string name, string tenantId);
    Task<Results<Ok<CreateResponse>, BadRequest<Error>>> CreateAsync(Guid processId, string name, TimerCreateRequest request, string tenantId);
    Task<Results<Ok<UpdateResponse>, BadRequest<Error>>> UpdateAsync(Guid processId, string name, TimerUpdateRequest request, string tenantId);
    Task<Results<Ok<DeleteResponse>, BadRequest<Error>>> DeleteAsync(Guid processId, string name, string tenantId);
}
