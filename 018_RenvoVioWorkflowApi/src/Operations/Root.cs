/*
 * Serves the workflow API health checks. Liveness answers 200 without checking anything. Readiness
 * goes through each tenant in the request's tenant snapshot, tests its data provider connection,
 * reads its runtime's running and cold flags, and reports one status per tenant id.
 * Tenant-readiness does the same for the tenant tied to the current HTTP context. Unhealthy
 * results still return a body, but as JSON with status 503 instead of 200. When security is
 * enabled, readiness lists only tenant ids the caller may access.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using RenvoVio.Workflow.Api.Builder;
using RenvoVio.Workflow.Api.Exceptions;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Api.Services;
using RenvoVio.Workflow.Core.Runtime;
using Results = Microsoft.AspNetCore.Http.HttpResults.Results<
    Microsoft.AspNetCore.Http.HttpResults.Ok,
    Microsoft.AspNetCore.Http.HttpResults.BadRequest<RenvoVio.Workflow.Api.Models.Error>
>;
using ReadinessResults = Microsoft.AspNetCore.Http.HttpResults.Results<
    Microsoft.AspNetCore.Http.HttpResults.Ok<RenvoVio.Workflow.Api.Operations.Root.ReadinessResponse>,
    Microsoft.AspNetCore.Http.HttpResults.JsonHttpResult<RenvoVio.Workflow.Api.Operations.Root.ReadinessResponse>,
    Microsoft.AspNetCore.Http.HttpResults.BadRequest<RenvoVio.Workflow.Api.Models.Error>
>;
using TenantReadinessResults = Microsoft.AspNetCore.Http.HttpResults.Results<
    Microsoft.AspNetCore.Http.HttpResults.Ok<RenvoVio.Workflow.Api.Operations.Root.TenantReadinessResponse>,
    Microsoft.AspNetCore.Http.HttpResults.JsonHttpResult<RenvoVio.Workflow.Api.Operations.Root.TenantReadinessResponse>,
    Microsoft.AspNetCore.Http.HttpResults.BadRequest<RenvoVio.Workflow.Api.Models.Error>
>;

namespace RenvoVio.Workflow.Api.Operations
{
    internal class Root(IServiceProvider services) : IOperationGroup
    {
        private readonly IServiceProvider _services = services;

        /// <summary>
        /// Both this and Runtime are resolved from the current request on every access and are
        /// never cached, so one Root instance follows whichever tenant the request belongs to.
        /// </summary>
        private IDataProviderInternal DataProvider => _services.GetHttpContextDataProviderInternal();
        
        private WorkflowRuntime Runtime => _services.GetHttpContextWorkflowRuntime();

        [Operation("workflow-api.liveness")]
        [GetEndpoint("liveness")]
        [EndpointSummary("Check service is running")]
        public Task<Results> Liveness()
        {
            // No dependency is touched, so a 200 shows only that the process is handling requests.
            return Task.FromResult<Results>(TypedResults.Ok());
        }
        
        [Operation("workflow-api.readiness")]
        [GetEndpoint("readiness")]
        [EndpointSummary("Check all tenants is ready to accept requests")]
        public async Task<ReadinessResults> Readiness()
        {
            var tenants = _services.GetHttpContextWorkflowTenantSnapshot().Tenants;

            var options = _services.GetRequiredService<WorkflowApiOptions>();
            // With security off, httpContext and authorization stay null and every tenant id is
            // reported without checks. With security on, a missing HttpContext throws instead of
            // falling back to an unfiltered list.
            var httpContext = options.SecurityEnabled ? (_services.GetRequiredService<IHttpContextAccessor>().HttpContext ?? throw new HttpContextNotAvailableException()) : null;
            var authorization = httpContext?.RequestServices.GetRequiredService<WorkflowApiAuthorization>();
            
            var tenantStatuses = new List<TenantStatus>();
            
            foreach (var tenant in tenants)
            {
                // One tenant can carry several ids that share a data provider and runtime, so
                // access is checked per id against the readiness operation. A tenant with no
                // permitted ids is skipped before its database is probed.
                var authorizedTenantIds = authorization == null ? tenant.Ids : tenant.Ids.Where(tenantId => authorization.HasAccess(httpContext!.User, "workflow-api.readiness", tenantId)).ToArray();
                if(authorizedTenantIds.Count == 0)
                    continue;
            
                DatabaseStatus databaseStatus;
                ExceptionModel? databaseException;
                try
                {
                    // A provider that is not IDataProviderInternal throws inside the try, so it
                    // shows up as ConnectionFailed in the report instead of failing the whole
                    // request.
                    await ((tenant.DataProvider as IDataProviderInternal)
                           ?? throw new InvalidOperationException("DataProvider is not IDataProviderInternal")).TestConnection().ConfigureAwait(false);
                    databaseStatus = DatabaseStatus.Connected;
                    databaseException = null;
                }
                catch (Exception exception)
                {
                    databaseStatus = DatabaseStatus.ConnectionFailed;
                    databaseException = new ExceptionModel(exception);
                }
            
                RuntimeRunningStatus runtimeRunningStatus;
                ExceptionModel? runtimeException;
                try
                {
                    // Running with IsCold gives Cold, running without it gives Running, and not
                    // running gives Stopped whatever IsCold says.
                    runtimeRunningStatus = tenant.WorkflowRuntime.IsRunning ? tenant.WorkflowRuntime.IsCold ? RuntimeRunningStatus.Cold : RuntimeRunningStatus.Running : RuntimeRunningStatus.Stopped;
                    runtimeException = null;
                }
                catch (Exception exception)
                {
                    // If reading the flags throws, the runtime is reported as Stopped with the
                    // exception attached.
                    runtimeRunningStatus = RuntimeRunningStatus.Stopped;
                    runtimeException = new ExceptionModel(exception);
                }
                
                // Probe results are computed once per tenant and copied to each permitted id. For
                // example, a tenant with ids a and b yields two entries with identical statuses.
                foreach (var tenantId in authorizedTenantIds)
                {
                    tenantStatuses.Add(new TenantStatus(tenantId, databaseStatus, databaseException, runtimeRunningStatus, runtimeException));
                }
            }

            // An empty list, from no tenants or none permitted, makes All return true. The
            // response is then healthy, says "All tenants are healthy" and returns 200.
            var response = new ReadinessResponse(
                    tenantStatuses.All(status => status.IsHealthy),
                    tenantStatuses.All(status => status.IsHealthy) ? "All tenants are healthy"
                        : tenantStatuses.All(status => !status.IsHealthy) ? "All tenants are unhealthy" : "Some tenants are unhealthy",
                    tenantStatuses
                );

            // Both branches serialize the same response, so callers can read the per-tenant
            // details whether the status is 200 or 503.
            return response.IsHealthy ? TypedResults.Ok(response) : TypedResults.Json(response, statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        
        [Operation("workflow-api.tenant-readiness")]
        [GetEndpoint("tenant-readiness")]
        [EndpointSummary("Check specific tenant is ready to accept requests")]
        public async Task<TenantReadinessResults> TenantReadiness()
        {
            DatabaseStatus databaseStatus;
            ExceptionModel? databaseException;
            try
            {
                // This tests the data provider of the tenant resolved for the current request, not
                // the providers in the tenant snapshot used by Readiness.
                await DataProvider.TestConnection().ConfigureAwait(false);
                databaseStatus = DatabaseStatus.Connected;
                databaseException = null;
            }
            catch (Exception exception)
            {
                databaseStatus = DatabaseStatus.ConnectionFailed;
                databaseException = new ExceptionModel(exception);
            }
            
            RuntimeRunningStatus runtimeRunningStatus;
            ExceptionModel? runtimeException;
            try
            {
                runtimeRunningStatus = Runtime.IsRunning ? Runtime.IsCold ? RuntimeRunningStatus.Cold : RuntimeRunningStatus.Running : RuntimeRunningStatus.Stopped;
                runtimeException = null;
            }
            catch (Exception exception)
            {
                runtimeRunningStatus = RuntimeRunningStatus.Stopped;
                runtimeException = new ExceptionModel(exception);
            }

            // The tenant id is read after both probes, so the status always names the request's
            // own tenant.
            var tenantId = _services.GetHttpContextWorkflowTenantId();
            var status = new TenantStatus(tenantId, databaseStatus, databaseException, runtimeRunningStatus, runtimeException);
            
            // As in Readiness, an unhealthy status still returns the full body, with status 503.
            return status.IsHealthy ? TypedResults.Ok(new TenantReadinessResponse(status)) : TypedResults.Json(new TenantReadinessResponse(status), statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        
        public record ReadinessResponse(bool IsHealthy, string Message, List<TenantStatus> TenantStatuses);
        public record TenantReadinessResponse(TenantStatus TenantStatus);
    }
}
