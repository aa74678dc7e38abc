/*
 * Read-only contract for process statuses, covering Query search, filtered and paged listing, and
 * lookup of one status by its process id, all scoped by tenant. Each method returns a typed HTTP
 * result union.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using RenvoVio.Workflow.Api.Models;
using System;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Api.Operations.Interfaces;

internal interface IStatuses
{
    Task<
        Results<
            Ok<GetCollectionResponse<StatusModel>>,
            BadRequest<Error>>>
        SearchAsync(
            Query<StatusField> query,
            string tenantId);

    Task<
        Results<
            Ok<GetCollectionResponse<StatusModel>>,
            BadRequest<Error>>>
        GetCollectionAsync(
            string search,
            Filter<StatusField>[] filters,
            Sort<StatusField>[] sorts = null,
            long skip = 0,
            long take = 0,
            string tenantId = null);

    /// <summary>
    /// A single status is looked up by the owning process id, and NotFound is among its declared
    /// outcomes.
    /// </summary>
    Task<
        Results<
            Ok<StatusModel>,
            NotFound<Error>,
            BadRequest<Error>>>
        GetAsync(
            Guid processId,
            string tenantId);
}
