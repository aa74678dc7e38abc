/*
 * Resolves the current request's tenant snapshot, tenant ID, tenant and workflow runtime. The
 * snapshot comes from the request's own service scope rather than the root provider. The snapshot
 * and tenant ID lookups throw HttpContextNotAvailableException when no request is active.
 */
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using RenvoVio.Workflow.Api.Exceptions;
using RenvoVio.Workflow.Core.Runtime;
using System;

namespace RenvoVio.Workflow.Api.Services
{
    /// <inheritdoc/>
    public class WorkflowTenantLocator(IServiceProvider services) : IWorkflowTenantLocator
    {
        /// <inheritdoc/>
        public IWorkflowTenantSnapshot GetHttpContextWorkflowTenantSnapshot()
        {
            // A null HttpContext makes the whole chain null, which triggers the throw.
            return services.GetRequiredService<IHttpContextAccessor>()
                .HttpContext?.RequestServices.GetRequiredService<IWorkflowTenantSnapshot>()
                ?? throw new HttpContextNotAvailableException();
        }
        /// <inheritdoc/>
        public string GetHttpContextWorkflowTenantId()
        {
            var options = services.GetRequiredService<WorkflowApiOptions>();
            var httpContext = services.GetRequiredService<IHttpContextAccessor>().HttpContext;
            if (httpContext is null) throw new HttpContextNotAvailableException();
            var tenants = httpContext.RequestServices.GetRequiredService<IWorkflowTenantSnapshot>();
            var headerTenant = httpContext.Request.Headers["Workflow-Api-Tenant-ID"];
            // With no Workflow-Api-Tenant-ID header, the configured default tenant is used. A
            // single header value is used as is, and several values are rejected as an invalid
            // tenant ID.
            var tenantId = headerTenant.Count switch
            {
                0 => options.DefaultTenant,
                1 => headerTenant[0],
                _ => throw new InvalidTenantIdException(headerTenant.ToString())
            };
            // Reached when there is no header and no default tenant is configured.
            if (tenantId == null)
            {
                throw new WorkflowTenantIdNotProvidedException();
            }

            // The ID must be well-formed and must be present in this request's snapshot, otherwise
            // WorkflowTenantNotFoundException is thrown.
            TenantRegistry.EnsureTenantIdCorrect(tenantId, tenants.IsSingleTenant);
            if (!tenants.TenantIds.Contains(tenantId))
            {
                throw new WorkflowTenantNotFoundException(tenantId);
            }

            return tenantId;
        }
        /// <inheritdoc/>
        public IWorkflowTenant GetHttpContextWorkflowTenant()
        {
            // Looks up the tenant in the snapshot using the ID resolved for the same request.
            return services.GetHttpContextWorkflowTenantSnapshot()
                .GetTenant(services.GetHttpContextWorkflowTenantId());
        }
        /// <inheritdoc/>
        public WorkflowRuntime GetHttpContextWorkflowRuntime()
        {
            return services.GetHttpContextWorkflowTenant().WorkflowRuntime;
        }
    }
}
