/*
 * Maps inbox entry endpoints straight onto the request's data provider and adds the normalized
 * tenant id to every call. Search runs across all process instances. The other endpoints are
 * scoped to the processId route segment, and the single-entry endpoints also use identityId. No
 * filters are added and no arguments are checked here, so any rules about which entries are
 * visible belong to the data provider.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using RenvoVio.Workflow.Api.Builder;
using RenvoVio.Workflow.Api.Models;

namespace RenvoVio.Workflow.Api.Operations
{
    internal class InboxEntries : IOperationGroup
    {
        private readonly IServiceProvider _services;

        public InboxEntries(IServiceProvider services)
        {
            _services = services;
        }

        /// <summary>
        /// Resolved from the service provider on every read, so each call uses the provider tied to
        /// the current request.
        /// </summary>
        private Services.IDataProviderInternal DataProvider => _services.GetHttpContextDataProviderInternal();

        /// <summary>
        /// Also read fresh on each call, so the tenant always matches the current request.
        /// </summary>
        private string TenantId => Converter.NormalizeTenantId(_services.GetHttpContextWorkflowTenantId());

        [Operation("workflow-api.search.processes.inbox-entries")]
        [PostEndpoint("search/processes/inbox-entries")]
        [EndpointSummary("Retrieve inbox entries collection and total count across all process instances, with optional search, filters, sorting, and paging.")]
        public Task<Results<Ok<GetCollectionResponse<InboxEntryModel>>, BadRequest<Error>>> SearchAsync([FromBody] Query<InboxEntryField> query)
        {
            // The query is passed through unchanged, including its filters, sorts and paging.
            return DataProvider.InboxEntries.SearchAsync(query, TenantId);
        }

        [Operation("workflow-api.data.processes.inbox-entries.get-collection")]
        [GetEndpoint("data/processes/{processId:guid}/inbox-entries")]
        [EndpointSummary("Retrieve inbox entries collection and total count for a specific process instance ID, with optional search, filters, sorting, and paging.")]
        public Task<Results<Ok<GetCollectionResponse<InboxEntryModel>>, BadRequest<Error>>> GetCollectionAsync(
            Guid processId,
            [FromQuery] string search,
            [FromQuery] Filter<InboxEntryField>[] filters,
            [FromQuery] Sort<InboxEntryField>[] sorts = null,
            [FromQuery] long skip = 0,
            [FromQuery] long take = 0)
        {
            // Sorts default to null and skip and take to 0 when omitted, and these values reach
            // the data provider as they are.
            return DataProvider.InboxEntries.GetCollectionAsync(processId, search, filters, sorts, skip, take, TenantId);
        }

        [Operation("workflow-api.data.processes.inbox-entries.delete-collection")]
        [DeleteEndpoint("data/processes/{processId:guid}/inbox-entries")]
        [EndpointSummary("Delete multiple inbox entries for a specific process instance ID, with optional filters.")]
        public Task<Results<Ok<DeleteCollectionResponse>, BadRequest<Error>>> DeleteCollectionAsync(
            Guid processId,
            [FromQuery] Filter<InboxEntryField>[] filters)
        {
            // Passed on unchanged, so with no filters the deletion covers whatever the data
            // provider treats as an unfiltered set for this process.
            return DataProvider.InboxEntries.DeleteCollectionAsync(processId, filters, TenantId);
        }

        [Operation("workflow-api.data.processes.inbox-entries.get")]
        [GetEndpoint("data/processes/{processId:guid}/inbox-entries/{identityId}")]
        [EndpointSummary("Retrieve a single inbox entry for a specific process instance ID and identity ID.")]
        public Task<Results<Ok<InboxEntryModel>, NotFound<Error>, BadRequest<Error>>> GetAsync(
            Guid processId,
            string identityId)
        {
            // identityId is an unconstrained string segment and is forwarded without any checks.
            return DataProvider.InboxEntries.GetAsync(processId, identityId, TenantId);
        }

        [Operation("workflow-api.data.processes.inbox-entries.delete")]
        [DeleteEndpoint("data/processes/{processId:guid}/inbox-entries/{identityId}")]
        [EndpointSummary("Delete a single inbox entry for a specific process instance ID and identity ID.")]
        public Task<Results<Ok<DeleteResponse>, BadRequest<Error>>> DeleteAsync(
            Guid processId,
            string identityId)
        {
            // Uses the same process and identity pair as GetAsync, so an entry found through
            // GetAsync is the one this call deletes.
            return DataProvider.InboxEntries.DeleteAsync(processId, identityId, TenantId);
        }
    }
}
