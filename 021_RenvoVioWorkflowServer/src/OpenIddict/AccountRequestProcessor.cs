/*
 * Serves two account endpoints and two OpenIddict hooks for sign-in. ProcessRequestAsync either
 * returns the external login providers as JSON or starts a challenge against one external scheme.
 * Before the challenge it checks the return URL against the client's registered redirect URIs,
 * unless the URL is a local path. The challenge sends the provider back to /account/callback and
 * keeps returnUrl and the scheme name in the authentication properties. CustomRedirectHandler
 * takes over the OpenIddict client's redirection response, and ClientCredentialsGrantHandler
 * builds the principal for client credentials tokens.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using RenvoVio.Workflow.Api;
using RenvoVio.Workflow.Core.Bus;
using RenvoVio.WorkflowServer.Authentication;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Model.Users;
using RenvoVio.WorkflowServer.Persistence;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using OpenIddict.Abstractions;
using OpenIddict.EntityFrameworkCore.Models;
using OpenIddict.Server;
using OpenIddict.Server.AspNetCore;
using OpenIddict.Validation.AspNetCore;
using static OpenIddict.Abstractions.OpenIddictConstants;
using AuthenticationProperties = Microsoft.AspNetCore.Authentication.AuthenticationProperties;
using JwtRegisteredClaimNames = Microsoft.IdentityModel.JsonWebTokens.JwtRegisteredClaimNames;

namespace RenvoVio.WorkflowServer.OpenIddict;

public class AccountRequestProcessor
{

    public const string External = "external";
    public const string ChallengeExternal = "challenge-external";

    public static async Task<ServerResponse> ProcessRequestAsync(WorkflowServerRuntime workflowServer,
        HttpContext httpContext, string command)
    {
        // Keys are lower-cased so parameters match in any case: ?ReturnUrl=/x is found as
        // "returnurl". A parameter sent several times becomes one comma-joined string through
        // ToString.
        var q = httpContext.Request.Query.ToDictionary(c => c.Key.ToLower(), c => c.Value.ToString());
        switch (command)
        {
            case External:
                var providerInfos = await workflowServer.ExternalLogonService.GetExternalProvidersAsync(httpContext)
                    .ConfigureAwait(false);
                return new StringServerResponse(Newtonsoft.Json.JsonConvert.SerializeObject(providerInfos),
                    "application/json");
            case ChallengeExternal:
                // The name parameter is required, and the indexer throws when it is absent;
                // tenantid, returnurl and client_id are optional lookups.
                var name = q["name"];
                q.TryGetValue("tenantid", out var tenantId);
                q.TryGetValue("returnurl", out var returnUrl);
                var serverUrl = workflowServer.ServerSettings.Url.Replace("://*", "://" + System.Net.Dns.GetHostName());
                if (string.IsNullOrEmpty(returnUrl))
                    returnUrl = serverUrl;
                else
                {
                 
                    // A non-empty return URL needs a known client. The application for client_id
                    // must exist even when the URL is local, and a non-local URL must equal one of
                    // its redirect URIs, ignoring case.
                    q.TryGetValue("client_id", out var clientId);
                    var isLocalUrl = IsLocalUrl(returnUrl);
                    var manager = httpContext.RequestServices.GetRequiredService<IOpenIddictApplicationManager>();
                    var application = await manager.FindByClientIdAsync(clientId, httpContext.RequestAborted);
                    if (application == null)
                    {
                        throw new Exception("Unknown client");
                    }
                    
                    var redirectUris = await manager.GetRedirectUrisAsync(application, httpContext.RequestAborted);
                    if (!isLocalUrl && !redirectUris.Contains(returnUrl, StringComparer.OrdinalIgnoreCase)
                        && !IsLocalUrl(returnUrl))
                    {
                        throw new Exception("Invalid return URL");
                    }
                }
                
                // The provider comes back to the callback endpoint, with the tenant carried on its
                // query string, e.g. ".../account/callback?tenantId=t1".
                var baseUrl = serverUrl + "/account/callback";
                if (!string.IsNullOrEmpty(tenantId))
                {
                    baseUrl += "?tenantId=" + tenantId;
                }
               

                // returnUrl and the scheme go into Items, which travel with the authentication
                // properties through the provider round trip.
                var authenticationProperties = new AuthenticationProperties
                {
                    RedirectUri = baseUrl,
                    Items = {{"returnUrl", returnUrl}, {"scheme", name}}
                };

                await httpContext.ChallengeAsync(name, authenticationProperties)
                    .ConfigureAwait(false);

                // The status is whatever the scheme's challenge left on the response, usually a
                // redirect to the provider.
                return new EmptyServerResponse(httpContext.Response.StatusCode);
            default:
                return new EmptyServerResponse((int)System.Net.HttpStatusCode.NotFound);
        }
    }

    /// <summary>
    /// Accepts only app-relative paths rooted at "/" or "~/". An absolute URL or a
    /// protocol-relative one such as "//host/x" is never treated as local.
    /// </summary>
    private static bool IsLocalUrl(string url)
    {
        if (string.IsNullOrEmpty(url))
        {
            return false;
        }
        // Allows "/" or "/foo" but not "//" or "/\".
        if (url[0] == '/')
        {
            // url is exactly "/"
            if (url.Length == 1)
            {
                return true;
            }
            // url doesn't start with "//" or "/\"
            if (url[1] != '/' && url[1] != '\\')
            {
                return true;
            }
            return false;
        }
        // Allows "~/" or "~/foo" but not "~//" or "~/\".
        if (url[0] == '~' && url.Length > 1 && url[1] == '/')
        {
            // url is exactly "~/"
            if (url.Length == 2)
            {
                return true;
            }
            // url doesn't start with "~//" or "~/\"
            if (url[2] != '/' && url[2] != '\\')
            {
                return true;
            }
            return false;
        }
        return false;
    }
}

/// <summary>
/// Handles the client credentials grant. The client id becomes the subject, and the access token
/// gets a permissions claim that allows every operation in every tenant.
/// </summary>
public class ClientCredentialsGrantHandler : IOpenIddictServerHandler<OpenIddictServerEvents.HandleTokenRequestContext>
{
    /// <summary>
    /// Ordered directly after the built-in ValidateAuthentication step of the token exchange, so
    /// this handler builds the principal only after that step has run.
    /// </summary>
    public static OpenIddictServerHandlerDescriptor Descriptor { get; } = OpenIddictServerHandlerDescriptor
        .CreateBuilder<OpenIddictServerEvents.HandleTokenRequestContext>()
        .UseScopedHandler<ClientCredentialsGrantHandler>()
        .SetOrder(OpenIddictServerHandlers.Exchange.ValidateAuthentication.Descriptor.Order + 1)
        .Build();

    private readonly IWorkflowApiPermissions _permissionsProvider;

    public ClientCredentialsGrantHandler(
        IWorkflowApiPermissions permissionsProvider)
    {
        _permissionsProvider = permissionsProvider;
    }

    public ValueTask HandleAsync(OpenIddictServerEvents.HandleTokenRequestContext context)
    {
        // Other grant types pass through untouched and are left to other handlers.
        if (!context.Request.IsClientCredentialsGrantType())
        {
            return default;
        }
        var user = context.ClientId;

        var identity = new ClaimsIdentity(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme,
            OpenIddictConstants.Claims.Name, OpenIddictConstants.Claims.Role);

        identity.AddClaim(OpenIddictConstants.Claims.Subject, user);
        // SetDestinations limits the permissions claim to the access token.
        var claim = _permissionsProvider.BuildClaim(builder =>
        {
            builder.AllowAllOperations();
            builder.AllowAllTenants();
        }).SetDestinations(Destinations.AccessToken);
        identity.AddClaim(claim);

        var principal = new ClaimsPrincipal(identity);
        // The audience is fixed, and the requested scopes are granted as asked with no filtering
        // here.
        principal.SetAudiences("WorkflowServer");
        principal.SetScopes(context.Request.GetScopes());

        // OpenIddict builds the token from the principal set here.
        context.Principal = principal;

        return default;
    }
}

/// <summary>
/// The browser is sent to the URL that ExternalLogonService.CallbackAsync returns, in place of the
/// OpenIddict client's own redirection response.
/// </summary>
public class CustomRedirectHandler : global::OpenIddict.Client.IOpenIddictClientHandler<global::OpenIddict.Client.OpenIddictClientEvents.ApplyRedirectionResponseContext>
{
    private WorkflowServerRuntime _workflowServer;
    private IHttpContextAccessor _httpContextAccessor;

    public CustomRedirectHandler(WorkflowServerRuntime workflowServer, IHttpContextAccessor httpContextAccessor)
    {
        _workflowServer = workflowServer;
        _httpContextAccessor = httpContextAccessor;
    }
    
    public async ValueTask HandleAsync(global::OpenIddict.Client.OpenIddictClientEvents.ApplyRedirectionResponseContext context)
    {
        // Works only inside an HTTP request; outside one the accessor yields null and this throws.
        var httpContext = _httpContextAccessor.HttpContext ?? throw new InvalidOperationException("HTTP context is not available.");
        var redirectUrl  = await _workflowServer.ExternalLogonService.CallbackAsync(httpContext).ConfigureAwait(false);
        httpContext.Response.Redirect(redirectUrl);
        // HandleRequest marks the response as handled, so OpenIddict writes no redirection
        // response of its own.
        context.HandleRequest();
    }
}
