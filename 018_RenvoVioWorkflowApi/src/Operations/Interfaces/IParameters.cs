/*
 * Contract for creating, reading, updating and deleting named parameters that belong to a process,
 * with each call scoped by process id and tenant. Single-item calls address a parameter by process
 * id and name. Collection calls accept a Query, filters with paging, or an array of create
 * requests. Results are typed HTTP unions, and NotFound is available only from GetAsync.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using RenvoVio.Workflow.Api.Models;
using System;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Api.Operations.Interfaces;

internal interface IParameters
{
    Task<
        Results<
            Ok<GetCollectionResponse<ParameterModel>>,
            BadRequest<Error>>>
        SearchAsync(
            Query<ParameterField> query,
            string tenantId);

    /// <summary>
    /// Callers may omit sorts, skip, take and tenantId, which then default to null, 0, 0 and null.
    /// </summary>
    Task<
        Results<
            Ok<GetCollectionResponse<ParameterModel>>,
            BadRequest<Error>>>
        GetCollectionAsync(
            Guid processId,
            string search,
            Filter<ParameterField>[] filters,
            Sort<ParameterField>[] sorts = null,
            long skip = 0,
            long take = 0,
            string tenantId = null);

    /// <summary>
    /// The batch form takes ParameterCreateRequestWithName items because it has no name argument,
    /// whereas CreateAsync receives the name separately.
    /// </summary>
    Task<
        Results<
            Ok<CreateCollectionResponse>,
            BadRequest<Error>>>
        CreateCollectionAsync(
            Guid processId,
            ParameterCreateRequestWithName[]
            requests,
            string tenantId);

    Task<
        Results<
            Ok<DeleteCollectionResponse>,
            BadRequest<Error>>>
        DeleteCollectionAsync(
            Guid processId,
            Filter<ParameterField>[] filters,
            string tenantId);

    Task<
        Results<
            Ok<ParameterModel>,
            NotFound<Error>,
            BadRequest<Error>>>
        GetAsync(
            Guid processId,
            string name,
            string tenantId);

    Task<
        Results<
            Ok<CreateResponse>,
            BadRequest<Error>>>
        CreateAsync(
            Guid processId,
            string name,
            ParameterCreateRequest request,
            string tenantId);

    Task<
        Results<
            Ok<UpdateResponse>,
            BadRequest<Error>>>
        UpdateAsync(
            Guid processId,
            string name,
            ParameterUpdateRequest request,
            string tenantId);

    Task<
        Results<
            Ok<DeleteResponse>,
            BadRequest<Error>>>
        DeleteAsync(
            Guid processId,
            string name,
            string tenantId);
}
