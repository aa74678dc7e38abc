/*
 * Contract for creating, reading, updating and deleting global parameters, which are addressed by
 * a type and name pair and take no process identifier. Collection calls work on many entries at
 * once, through a Query, filters with paging, or an array of create requests. Single-item calls
 * take the type and name as separate arguments. All methods return typed HTTP result unions, and
 * only GetAsync declares a NotFound outcome.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using RenvoVio.Workflow.Api.Models;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Api.Operations.Interfaces;

internal interface IGlobalParameters
{
    Task<
        Results<
            Ok<GetCollectionResponse<GlobalParameterModel>>,
            BadRequest<Error>>>
        SearchAsync(
            Query<GlobalParameterField> query,
            string tenantId);

    Task<
        Results<
            Ok<GetCollectionResponse<GlobalParameterModel>>,
            BadRequest<Error>>>
        GetCollectionAsync(
            string search,
            Filter<GlobalParameterField>[] filters,
            Sort<GlobalParameterField>[] sorts = null,
            long skip = 0,
            long take = 0,
            string tenantId = null);

    /// <summary>
    /// Batch creation uses requests whose type includes the type name, since this call has no
    /// separate type argument.
    /// </summary>
    Task<
        Results<
            Ok<CreateCollectionResponse>,
            BadRequest<Error>>>
        CreateCollectionAsync(
            GlobalParameterCreateRequestWithTypeName[] requests,
            string tenantId);

    Task<
        Results<
            Ok<DeleteCollectionResponse>,
            BadRequest<Error>>>
        DeleteCollectionAsync(
            Filter<GlobalParameterField>[] filters,
            string tenantId);

    Task<
        Results<
            Ok<GlobalParameterModel>,
            NotFound<Error>,
            BadRequest<Error>>>
        GetAsync(
            string type,
            string name,
            string tenantId);

    Task<
        Results<
            Ok<CreateResponse>,
            BadRequest<Error>>>
        CreateAsync(
            string type,
            string name,
            GlobalParameterCreateRequest request,
            string tenantId);

    /// <summary>
    /// Update lists only Ok and BadRequest, as do CreateAsync and DeleteAsync, so this signature
    /// cannot report a missing parameter as NotFound.
    /// </summary>
    Task<
        Results<
            Ok<UpdateResponse>,
            BadRequest<Error>>>
        UpdateAsync(
            string type,
            string name,
            GlobalParameterUpdateRequest request,
            string tenantId);

    Task<
        Results<
            Ok<DeleteResponse>,
            BadRequest<Error>>>
        DeleteAsync(
            string type,
            string name,
            string tenantId);
}
