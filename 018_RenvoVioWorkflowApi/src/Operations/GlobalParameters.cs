/*
 * Exposes global parameter search, collection, and single-item endpoints, and passes each one on
 * to the request's data provider together with the normalized tenant id. Protected types are kept
 * out in two ways. Collection reads and deletes run their filters or query through Restrict.
 * Single-item endpoints and bulk create validate the type first and return BadRequest without
 * calling the data provider when it is protected.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using RenvoVio.Workflow.Api.Builder;
using RenvoVio.Workflow.Api.Models;
using Filter = RenvoVio.Workflow.Api.Models.Filter<RenvoVio.Workflow.Api.Models.GlobalParameterField>;
using Sort = RenvoVio.Workflow.Api.Models.Sort<RenvoVio.Workflow.Api.Models.GlobalParameterField>;
using Query = RenvoVio.Workflow.Api.Models.Query<RenvoVio.Workflow.Api.Models.GlobalParameterField>;

namespace RenvoVio.Workflow.Api.Operations
{
    /// <summary>
    /// Each property below resolves from the service provider every time it is read, so nothing
    /// request-specific is cached in fields.
    /// </summary>
    internal class GlobalParameters : IOperationGroup
    {
        private readonly IServiceProvider _services;

        public GlobalParameters(IServiceProvider services)
        {
            _services = services;
        }

        private Services.IDataProviderInternal DataProvider => _services.GetHttpContextDataProviderInternal();

        private string TenantId => Converter.NormalizeTenantId(_services.GetHttpContextWorkflowTenantId());

        /// <summary>
        /// Builds a fresh policy from the configured protected types on each read, so every
        /// endpoint call constructs its own restriction filter.
        /// </summary>
        private GlobalParameterAccessPolicy AccessPolicy => new(
            _services.GetRequiredService<Api.Services.WorkflowApiOptions>().ProtectedGlobalParameterTypes);

        [Operation("workflow-api.search.global-parameters")]
        [PostEndpoint("search/global-parameters")]
        [EndpointSummary("Retrieve global parameters collection and total count, with optional search, filters, sorting, and paging.")]
        public Task<Results<Ok<GetCollectionResponse<GlobalParameterModel>>, BadRequest<Error>>> SearchAsync([FromBody] Query query)
        {
            // Restrict rebuilds the query, so the protected-type filter is added even when the
            // body carries no filters.
            return DataProvider.GlobalParameters.SearchAsync(AccessPolicy.Restrict(query), TenantId);
        }

        [Operation("workflow-api.data.global-parameters.get-collection")]
        [GetEndpoint("data/global-parameters")]
        [EndpointSummary("Retrieve global parameters collection and total count, with optional search, filters, sorting, and paging.")]
        public Task<Results<Ok<GetCollectionResponse<GlobalParameterModel>>, BadRequest<Error>>> GetCollectionAsync(
            [FromQuery] string search,
            [FromQuery] Filter[] filters,
            [FromQuery] Sort[] sorts = null,
            [FromQuery] long skip = 0,
            [FromQuery] long take = 0)
        {
            // Sorts, skip and take go through unchanged; only the filters get the restriction
            // appended.
            return DataProvider.GlobalParameters.GetCollectionAsync(search, AccessPolicy.Restrict(filters), sorts, skip, take, TenantId);
        }

        [Operation("workflow-api.data.global-parameters.create-collection")]
        [PostEndpoint("data/global-parameters")]
        [EndpointSummary("Create multiple global parameters from an array of creation requests.")]
        public Task<Results<Ok<CreateCollectionResponse>, BadRequest<Error>>> CreateCollectionAsync(GlobalParameterCreateRequestWithTypeName[] requests)
        {
            // Every request's Type is checked, and the first protected one rejects the whole batch
            // before anything is created.
            if (!AccessPolicy.TryValidateTypeAccess(requests.Select(request => request.Type), out var error))
            {
                // No asynchronous work has happened yet, so the BadRequest is wrapped in an
                // already-completed task to match the return type.
                return Task.FromResult<Results<Ok<CreateCollectionResponse>, BadRequest<Error>>>(TypedResults.BadRequest(error));
            }

            return DataProvider.GlobalParameters.CreateCollectionAsync(requests, TenantId);
        }

        [Operation("workflow-api.data.global-parameters.delete-collection")]
        [DeleteEndpoint("data/global-parameters")]
        [EndpointSummary("Delete multiple global parameters based on optional filters.")]
        public Task<Results<Ok<DeleteCollectionResponse>, BadRequest<Error>>> DeleteCollectionAsync([FromQuery] Filter[] filters)
        {
            // The restriction is appended to the caller's filters, so a bulk delete cannot reach
            // rows of a protected type, even with no filters supplied.
            return DataProvider.GlobalParameters.DeleteCollectionAsync(AccessPolicy.Restrict(filters), TenantId);
        }

        [Operation("workflow-api.data.global-parameters.get")]
        [GetEndpoint("data/global-parameters/{type}/{name}")]
        [EndpointSummary("Retrieve a single global parameter by type and name.")]
        public Task<Results<Ok<GlobalParameterModel>, NotFound<Error>, BadRequest<Error>>> GetAsync(string type, string name)
        {
            // The route type is checked directly because a lookup by type and name uses no filters
            // that Restrict could extend.
            if (!AccessPolicy.TryValidateTypeAccess(type, out var error))
            {
                return Task.FromResult<Results<Ok<GlobalParameterModel>, NotFound<Error>, BadRequest<Error>>>(TypedResults.BadRequest(error));
            }

            return DataProvider.GlobalParameters.GetAsync(type, name, TenantId);
        }

        [Operation("workflow-api.data.global-parameters.create")]
        [PostEndpoint("data/global-parameters/{type}/{name}")]
        [EndpointSummary("Create a single global parameter using type, name and creation request.")]
        public Task<Results<Ok<CreateResponse>, BadRequest<Error>>> CreateAsync(string type, string name, [FromBody] GlobalParameterCreateRequest request)
        {
            if (!AccessPolicy.TryValidateTypeAccess(type, out var error))
            {
                return Task.FromResult<Results<Ok<CreateResponse>, BadRequest<Error>>>(TypedResults.BadRequest(error));
            }

            return DataProvider.GlobalParameters.CreateAsync(type, name, request, TenantId);
        }

        [Operation("workflow-api.data.global-parameters.update")]
        [PutEndpoint("data/global-parameters/{type}/{name}")]
        [EndpointSummary("Update a single global parameter by type and name, using an update request.")]
        public Task<Results<Ok<UpdateResponse>, BadRequest<Error>>> UpdateAsync(string type, string name, [FromBody] GlobalParameterUpdateRequest request)
        {
            // Both the current type in the route and the target type in the body are checked. This
            // blocks moving a parameter into or out of a protected type. A null request.Type
            // passes because IsProtected treats blank input as unprotected.
            if (!AccessPolicy.TryValidateTypeAccess(new[] { type, request.Type }, out var error))
            {
                return Task.FromResult<Results<Ok<UpdateResponse>, BadRequest<Error>>>(TypedResults.BadRequest(error));
            }

            return DataProvider.GlobalParameters.UpdateAsync(type, name, request, TenantId);
        }

        [Operation("workflow-api.data.global-parameters.delete")]
        [DeleteEndpoint("data/global-parameters/{type}/{name}")]
        [EndpointSummary("Delete a single global parameter by type and name.")]
        public Task<Results<Ok<DeleteResponse>, BadRequest<Error>>> DeleteAsync(string type, string name)
        {
            // Same gate as GetAsync, applied before the data provider is asked to delete.
            if (!AccessPolicy.TryValidateTypeAccess(type, out var error))
            {
                return Task.FromResult<Results<Ok<DeleteResponse>, BadRequest<Error>>>(TypedResults.BadRequest(error));
            }

            return DataProvider.GlobalParameters.DeleteAsync(type, name, TenantId);
        }
    }
}
