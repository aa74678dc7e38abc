/*
 * Maps scheme storage to HTTP endpoints for search, collection reads, bulk create and delete, and
 * single-scheme get, create, update and delete. Every call goes to the Schemes part of the data
 * provider with the normalized tenant id appended. The two create paths first run
 * CheckNumberOfSchemesAsync, which loads the tenant's stored scheme codes and passes each
 * requested code to the licence check. A refusal ends the request with a BadRequest before the
 * data provider is asked to create anything.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Http.Metadata;
using Microsoft.AspNetCore.Mvc;
using RenvoVio.Workflow.Api.Builder;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Api.Services;
using RenvoVio.Workflow.Core.License;

namespace RenvoVio.Workflow.Api.Operations;

internal class Schemes(IServiceProvider services) : IOperationGroup
{
    private IDataProviderInternal DataProvider => services.GetHttpContextDataProviderInternal();
    /// <summary>
    /// Normalized on every read; this one normalized value goes both to the stored-code lookup and
    /// to every data-provider call.
    /// </summary>
    private string TenantId => services.GetHttpContextWorkflowTenantId().NormalizeTenantId();

    [OperationAttribute("workflow-api.search.schemes")]
    [PostEndpoint("search/schemes")]
    [EndpointSummary("Retrieve schemes collection and total count, with optional search, filters, sorting, and paging.")]
    public Task<Results<Ok<GetCollectionResponse<SchemeModel>>, BadRequest<Error>>> SearchAsync([FromBody] Query<SchemeField> query)
    {
        return DataProvider.Schemes.SearchAsync(query, TenantId);
    }

    [OperationAttribute("workflow-api.data.schemes.get-collection")]
    [GetEndpoint("data/schemes")]
    [EndpointSummary("Retrieve schemes collection and total count, with optional search, filters, sorting, and paging.")]
    public Task<Results<Ok<GetCollectionResponse<SchemeModel>>, BadRequest<Error>>> GetCollectionAsync(
        [FromQuery] string search,
        [FromQuery] Filter<SchemeField>[] filters,
        [FromQuery] Sort<SchemeField>[]? sorts = null,
        [FromQuery] long skip = 0,
        [FromQuery] long take = 0)
    {
        return DataProvider.Schemes.GetCollectionAsync(search, filters, sorts, skip, take, TenantId);
    }

    [OperationAttribute("workflow-api.data.schemes.create-collection")]
    [PostEndpoint("data/schemes")]
    [EndpointSummary("Create multiple schemes from an array of creation requests.")]
    public async Task<Results<Ok<CreateCollectionResponse>, BadRequest<Error>>> CreateCollectionAsync(SchemeCreateRequestWithCode[] requests)
    {
        // The whole batch is checked before any scheme is created, so one refused code rejects the
        // entire request and none of its schemes reach the data provider.
        var refused = await CheckNumberOfSchemesAsync(requests.Select(r => r.Code));
        if (refused != null)
        {
            return refused;
        }

        return await DataProvider.Schemes.CreateCollectionAsync(requests, TenantId);
    }

    [OperationAttribute("workflow-api.data.schemes.delete-collection")]
    [DeleteEndpoint("data/schemes")]
    [EndpointSummary("Delete multiple schemes based on optional filters.")]
    public Task<Results<Ok<DeleteCollectionResponse>, BadRequest<Error>>> DeleteCollectionAsync(
        [FromQuery] Filter<SchemeField>[] filters)
    {
        return DataProvider.Schemes.DeleteCollectionAsync(filters, TenantId);
    }

    [OperationAttribute("workflow-api.data.schemes.get")]
    [GetEndpoint("data/schemes/{code}")]
    [EndpointSummary("Retrieve a single scheme by code.")]
    public Task<Results<Ok<SchemeModel>, NotFound<Error>, BadRequest<Error>>> GetAsync(string code)
    {
        return DataProvider.Schemes.GetAsync(code, TenantId);
    }

    [OperationAttribute("workflow-api.data.schemes.create")]
    [PostEndpoint("data/schemes/{code}")]
    [EndpointSummary("Create a single scheme using code and creation request.")]
    public async Task<Results<Ok<CreateResponse>, BadRequest<Error>>> CreateAsync(string code, [FromBody] SchemeCreateRequest request)
    {
        // A single code goes through the same check as a one-element batch.
        var refused = await CheckNumberOfSchemesAsync([code]);
        if (refused != null)
        {
            return refused;
        }

        return await DataProvider.Schemes.CreateAsync(code, request, TenantId);
    }

    [OperationAttribute("workflow-api.data.schemes.update")]
    [PutEndpoint("data/schemes/{code}")]
    [EndpointSummary("Update a single scheme by code, using an update request.")]
    public Task<Results<Ok<UpdateResponse>, BadRequest<Error>>> UpdateAsync(string code, [FromBody] SchemeUpdateRequest request)
    {
        return DataProvider.Schemes.UpdateAsync(code, request, TenantId);
    }

    [OperationAttribute("workflow-api.data.schemes.delete")]
    [DeleteEndpoint("data/schemes/{code}")]
    [EndpointSummary("Delete a single scheme by code.")]
    public Task<Results<Ok<DeleteResponse>, BadRequest<Error>>> DeleteAsync(string code)
    {
        return DataProvider.Schemes.DeleteAsync(code, TenantId);
    }

    /// <summary>
    /// The licence's number of schemes, as the builder keeps it when it saves: each code not yet
    /// stored for the tenant counts with the stored codes and the request's other new codes.
    /// Null when all may be stored.
    /// </summary>
    private async Task<BadRequest<Error>?> CheckNumberOfSchemesAsync(IEnumerable<string> codes)
    {
        // The stored codes are read once per check, then grown in memory as the loop runs, never
        // re-read.
        var storedCodes = await services.GetHttpContextWorkflowRuntime().PersistenceProvider.GetSchemeCodesAsync(TenantId);
        try
        {
            foreach (var code in codes)
            {
                // Throws LicenseException when the code may not be stored; the loop stops at the
                // first such code.
                Licensing.CheckNumberOfSchemes(code, storedCodes);
                // Adding each new code makes later codes in the same batch count it. With stored
                // {A, B} and request [C, D], C is checked against {A, B}, then D against {A, B,
                // C}. A repeated code is already contained and is not added twice.
                if (!storedCodes.Contains(code))
                {
                    storedCodes.Add(code);
                }
            }
        }
        catch (LicenseException e)
        {
            // The licence message becomes the error text of the 400 response.
            return TypedResults.BadRequest(Error.BadRequest(e.Message));
        }

        return null;
    }
}
