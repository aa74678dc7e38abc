/*
 * Contract for creating, reading, updating and deleting schemes, each addressed by a string code
 * and scoped by tenant. Collection calls cover Query search, filtered and paged listing, batch
 * creation and filtered bulk deletion. Single-item calls take the code as a separate argument. All
 * methods return typed HTTP result unions, and only GetAsync declares NotFound.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using RenvoVio.Workflow.Api.Models;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Api.Operations.Interfaces;

internal interface ISchemes
{
    Task<
        Results<
            Ok<GetCollectionResponse<SchemeModel>>,
            BadRequest<Error>>>
        SearchAsync(
            Query<SchemeField> query,
            string tenantId);

    Task<
        Results<
            Ok<GetCollectionResponse<SchemeModel>>,
            BadRequest<Error>>>
        GetCollectionAsync(
            string search,
            Filter<SchemeField>[] filters,
            Sort<SchemeField>[] sorts = null,
            long skip = 0,
            long take = 0,
            string tenantId = null);

    /// <summary>
    /// Batch creation takes requests that carry their own code, since this call has no code
    /// argument.
    /// </summary>
    Task<
        Results<
            Ok<CreateCollectionResponse>,
            BadRequest<Error>>>
        CreateCollectionAsync(
            SchemeCreateRequestWithCode[] requests,
            string tenantId);

    /// <summary>
    /// Deletion is selected by filters alone, so the schemes removed depend entirely on the filter
    /// array passed.
    /// </summary>
    Task<
        Results<
            Ok<DeleteCollectionResponse>,
            BadRequest<Error>>>
        DeleteCollectionAsync(
            Filter<SchemeField>[] filters,
            string tenantId);

    Task<
        Results<
            Ok<SchemeModel>,
            NotFound<Error>,
            BadRequest<Error>>>
        GetAsync(
            string code,
            string tenantId);

    Task<
        Results<
            Ok<CreateResponse>,
            BadRequest<Error>>>
        CreateAsync(
            string code,
            SchemeCreateRequest request,
            string tenantId);

    Task<
        Results<
            Ok<UpdateResponse>,
            BadRequest<Error>>>
        UpdateAsync(
            string code,
            SchemeUpdateRequest request,
            string tenantId);

    Task<
        Results<
            Ok<DeleteResponse>,
            BadRequest<Error>>>
        DeleteAsync(
            string code,
            string tenantId);
}
