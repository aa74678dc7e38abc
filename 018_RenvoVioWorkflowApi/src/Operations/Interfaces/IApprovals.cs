/*
 * Contract for reading and deleting approval records within a process, with each call scoped by a
 * tenant identifier; it has no create or update operation. SearchAsync takes a bundled Query,
 * while GetCollectionAsync receives the same kinds of criteria as separate arguments. Every method
 * returns a typed HTTP result union, so an implementation can only answer with the listed Ok,
 * NotFound or BadRequest forms.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using RenvoVio.Workflow.Api.Models;
using System;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Api.Operations.Interfaces;

internal interface IApprovals
{
    Task<
        Results<
            Ok<GetCollectionResponse<ApprovalModel>>,
            BadRequest<Error>>>
        SearchAsync(
            Query<ApprovalField> query,
            string tenantId);

    /// <summary>
    /// Takes search, filters, sorts and paging as separate arguments. Callers may omit sorts, skip,
    /// take and tenantId, which then arrive as null, 0, 0 and null.
    /// </summary>
    Task<
        Results<
            Ok<GetCollectionResponse<ApprovalModel>>,
            BadRequest<Error>>>
        GetCollectionAsync(
            Guid processId,
            string search,
            Filter<ApprovalField>[] filters,
            Sort<ApprovalField>[] sorts = null,
            long skip = 0,
            long take = 0,
            string tenantId = null);

    Task<
        Results<
            Ok<DeleteCollectionResponse>,
            BadRequest<Error>>>
        DeleteCollectionAsync(
            Guid processId,
            Filter<ApprovalField>[] filters,
            string tenantId);

    Task<
        Results<
            Ok<ApprovalModel>,
            NotFound<Error>,
            BadRequest<Error>>>
        GetAsync(
            Guid processId,
            Guid id,
            string tenantId);

    Task<
        Results<
            Ok<DeleteResponse>,
            BadRequest<Error>>>
        DeleteAsync(
            Guid processId,
            Guid id,
            string tenantId);
}
