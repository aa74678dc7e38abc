/*
 * Contract for reading and deleting the inbox entries of a process. A single entry is addressed by
 * the process Guid plus an identity identifier string, and every call is scoped by tenant. Like
 * the other operation interfaces, it offers a Query-based search, a filtered and paged collection
 * read and a filtered bulk delete, each returning a typed HTTP result union.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using RenvoVio.Workflow.Api.Models;
using System;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Api.Operations.Interfaces;

internal interface IInboxEntries
{
    Task<
        Results<
            Ok<GetCollectionResponse<InboxEntryModel>>,
            BadRequest<Error>>>
        SearchAsync(
            Query<InboxEntryField> query,
            string tenantId);

    Task<
        Results<
            Ok<GetCollectionResponse<InboxEntryModel>>,
            BadRequest<Error>>>
        GetCollectionAsync(
            Guid processId,
            string search,
            Filter<InboxEntryField>[] filters,
            Sort<InboxEntryField>[] sorts = null,
            long skip = 0,
            long take = 0,
            string tenantId = null);

    Task<
        Results<
            Ok<DeleteCollectionResponse>,
            BadRequest<Error>>>
        DeleteCollectionAsync(
            Guid processId,
            Filter<InboxEntryField>[] filters,
            string tenantId);

    /// <summary>
    /// Only the single-item read declares NotFound; DeleteAsync reports either Ok or BadRequest.
    /// </summary>
    Task<
        Results<
            Ok<InboxEntryModel>,
            NotFound<Error>,
            BadRequest<Error>>>
        GetAsync(
            Guid processId,
            string identityId,
            string tenantId);

    Task<
        Results<
            Ok<DeleteResponse>,
            BadRequest<Error>>>
        DeleteAsync(
            Guid processId,
            string identityId,
            string tenantId);
}
