/*
 * Describes one API operation, made of a validated dotted ID, a handler delegate and an optional
 * path and verbs, and registers it on a route group. Map adds an endpoint only when both Path and
 * Methods are set. For IDs with the RPC prefix it adds a filter that keeps a tenant validation
 * scope open for the request. When the options enable security, Map requires the configured
 * authentication scheme and a per-request assertion. The assertion resolves
 * WorkflowApiAuthorization and checks the user against this operation's ID.
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Api.Services;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Api.Builder;

internal class Operation
{
    private readonly WorkflowApiOptions _options;
    
    private readonly IServiceProvider _services;

    public string[] Methods { get; init; } = [];

    public Operation(
        IServiceProvider services,
        string id,
        Delegate handler)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException("Operation ID cannot be null or whitespace.", nameof(id));
        }
        
        // IDs are dot-separated segments; each segment starts with a lowercase letter, holds
        // lowercase letters, digits or hyphens, and does not end in a hyphen.
        // "workflow-api.search.runtimes" passes, while "Workflow.api" and "api-.x" are rejected.
        if (!Regex.IsMatch(id, "^[a-z](?:[a-z0-9-]*[a-z0-9])?(?:\\.[a-z](?:[a-z0-9-]*[a-z0-9])?)*$"))
        {
            throw new ArgumentException("Invalid operation ID format.", nameof(id));
        }
        
        Id = id;
        Handler = handler;
        
        _services = services;
        // Options are resolved here, once, but SecurityEnabled and SecurityScheme are only read
        // later, when Map runs.
        _options = services.GetRequiredService<WorkflowApiOptions>();
    }
    
    public string Id { get; }

    public Delegate Handler { get; }
    
    public string? Path { get; init; }

    public void Map(RouteGroupBuilder group)
    {
        // An operation without a path or verbs is skipped without error and gets no endpoint.
        if (Path is null || Methods.Length == 0)
        {
            return;
        }
        
        var builder = group.MapMethods(Path, Methods, Handler);
        // Ordinal prefix check, so every ID under "workflow-api.rpc" gets the tenant filter and
        // the search, data and designer IDs do not.
        if (Id.StartsWith("workflow-api.rpc", StringComparison.Ordinal))
        {
            builder.AddEndpointFilter(async (context, next) => 
            {
                // RPC calls may load only processes of the request's tenant: the scope is open
                // while the handler runs and flows into it.
                using var processIds = new ProcessTenantValidationContext(context.HttpContext.RequestServices.GetHttpContextWorkflowTenantId().NormalizeTenantId());
                
                return await next(context);
            });
        }

        if (!_options.SecurityEnabled)
        {
            return;
        }
        
        // These are two separate requirements and both must pass: the first fixes the
        // authentication scheme, and the second adds the per-operation assertion.
        builder.RequireAuthorization(new AuthorizeData { AuthenticationSchemes = _options.SecurityScheme! });
        builder.RequireAuthorization(ConfigureAuthorization);
    }

    private void ConfigureAuthorization(AuthorizationPolicyBuilder policy)
    {
        policy.RequireAssertion(context =>
        {
            // Prefers the current request's scoped services; when there is no HttpContext it
            // resolves from the provider given to the constructor.
            var authorization = (_services.GetRequiredService<IHttpContextAccessor>().HttpContext?.RequestServices ?? _services)
                .GetRequiredService<WorkflowApiAuthorization>();

            return authorization.HttpContextHasAccess(context.User, Id);
        });
    }
}
