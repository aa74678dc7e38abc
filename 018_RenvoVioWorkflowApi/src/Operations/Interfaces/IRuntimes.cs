/*
 * Read-only contract for workflow runtimes, covering search, filtered and paged listing, and
 * lookup by string id. Unlike the other operation interfaces, none of its methods takes a tenant
 * identifier.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using RenvoVio.Workflow.Api.Models;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Api.Operations.Interfaces;

internal interface IRuntimes
{
    Task<
        Results<
            Ok<GetCollectionResponse<RuntimeModel>>,
            BadRequest<Error>>>
        SearchAsync(Query<RuntimeField> query);

    Task<
        Results<
            Ok<GetCollectionResponse<RuntimeModel>>,
            BadRequest<Error>>>
        GetCollectionAsync(
            string search,
            Filter<RuntimeField>[] filters,
            Sort<RuntimeField>[] sorts = null,
            long skip = 0,
            long take = 0);

    /// <summary>
    /// The runtime id is a string rather than a Guid, and an absent runtime can be answered with
    /// NotFound.
    /// </summary>
    Task<
        Results<
            Ok<RuntimeModel>,
            NotFound<Error>,
            BadRequest<Error>>>
        GetAsync(string id);
}
