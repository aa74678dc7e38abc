/*
 * Contract for listing, reading and updating workflow processes that are addressed by a Guid and
 * scoped by tenant; it has no create or delete operation. SearchAsync takes a bundled Query, while
 * GetCollectionAsync takes search text, filters, sorts and paging separately. Every method returns
 * a typed HTTP result union.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using RenvoVio.Workflow.Api.Models;
using System;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Api.Operations.Interfaces;

internal interface IProcesses
{
    Task<
        Results<
            Ok<GetCollectionResponse<ProcessModel>>,
            BadRequest<Error>>>
        SearchAsync(
            Query<ProcessField> query,
            string tenantId);

    Task<
        Results<
            Ok<GetCollectionResponse<ProcessModel>>,
            BadRequest<Error>>>
        GetCollectionAsync(
            string search,
            Filter<ProcessField>[] filters,
            Sort<ProcessField>[] sorts = null,
            long skip = 0,
            long take = 0,
            string tenantId = null);

    Task<
        Results<
            Ok<ProcessModel>,
            NotFound<Error>,
            BadRequest<Error>>>
        GetAsync(
            Guid id,
            string tenantId);

    /// <summary>
    /// Update declares only Ok or BadRequest, so an unknown id has no NotFound outcome here.
    /// </summary>
    Task<
        Results<
            Ok<UpdateResponse>,
            BadRequest<Error>>>
        UpdateAsync(
            Guid id,
            ProcessUpdateRequest request,
            string tenantId);
}
