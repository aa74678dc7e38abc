/*
 * Completes an external sign-in. The callback is authenticated with the OpenIddict client scheme,
 * and the external subject is matched to a stored external login for the tenant named in the query
 * string; if none matches, the external credentials processor supplies the user. FillClaims then
 * adds local claims, including JSON listing the user's external logins with display names from
 * GetExternalProvidersAsync. The principal is signed in, and the method returns where the browser
 * should go.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

namespace RenvoVio.WorkflowServer.OpenIddict
{
    public class ExternalLogonService : IExternalLogonService
    {
        private readonly WorkflowServerRuntime _workflowServerRuntime;

        public ExternalLogonService(WorkflowServerRuntime workflowServerRuntime)
        {
            _workflowServerRuntime = workflowServerRuntime;
        }

        public async Task<string> CallbackAsync(HttpContext httpContext)
        {
            var result = await httpContext.AuthenticateAsync("OpenIddict.Client.AspNetCore").ConfigureAwait(false);
            // A null result and a failed one are both rejected here.
            if (result?.Succeeded != true)
            {
                throw new Exception("External authentication error");
            }

            // Keys are lowercased so the tenant parameter matches in any casing; a repeated
            // parameter's values are joined by StringValues.ToString into one comma-separated
            // string.
            var queries = httpContext.Request.Query.ToDictionary(c=> c.Key.ToLower(), c=> c.Value.ToString());
            queries.TryGetValue("tenantid", out var tenantId);
            
            var (user, externalProvider, externalProviderUserId, claims) = await FindUserFromExternalProviderAsync(result, tenantId).ConfigureAwait(false);

            // There is no stored link for this provider and subject, so the credentials processor
            // resolves the user from the external claims.
            if (user == null)
            {
                user = await _workflowServerRuntime.ExternalCredentialsProcessor.UserFromCredentialsAsync(
                        externalProvider, externalProviderUserId, claims, tenantId)
                    .ConfigureAwait(false);
            }

                        
            var localClaims = new List<Claim>();

            AuthenticationProperties localSignInProps = new AuthenticationProperties();


            ProcessLoginCallbackForOidc(result, localClaims, localSignInProps);
            // The identity keeps the provider's claims minus the subject claim and gains the local
            // ones that FillClaims adds.
            claims = await FillClaims(httpContext, user, claims.ToList());

            var identity = new ClaimsIdentity(claims, "OpenIddict.Server.AspNetCore");
            var principal = new ClaimsPrincipal(identity);
            // No scheme is given, so the default sign-in scheme is used; the properties carry
            // id_token when one was stored.
            await httpContext.SignInAsync(principal, localSignInProps);

            return (result.Properties.Items.TryGetValue("returnUrl", out var returnUrl) ? returnUrl : null) ?? _workflowServerRuntime.ServerSettings.Url.Replace("://*", "://" + System.Net.Dns.GetHostName());
        }

        public async Task<IEnumerable<ExternalLoginProviderInfo>> GetExternalProvidersAsync(HttpContext httpContext)
        {
            var schemeProvider = httpContext.RequestServices.GetService<IAuthenticationSchemeProvider>();
            if (schemeProvider == null) return new List<ExternalLoginProviderInfo>();
            // Only schemes with a non-blank display name count as external providers.
            return (await schemeProvider.GetAllSchemesAsync().ConfigureAwait(false))
                .Where(x => !string.IsNullOrWhiteSpace(x.DisplayName))
                .Select(x => new ExternalLoginProviderInfo { Name = x.Name, DisplayName = x.DisplayName });
        }


        private async Task<(RenvoVio.WorkflowServer.Model.User user, string ExternalProvider, string ExternalProviderUserId, IEnumerable<Claim>externalClaims)> FindUserFromExternalProviderAsync(AuthenticateResult result,  string tenantId)
        {
            var externalUser = result.Principal;
            // The subject claim is preferred over NameIdentifier; with neither, the login cannot
            // be linked and an exception is thrown.
            var userIdClaim =
                externalUser.FindFirst(global::OpenIddict.Abstractions.OpenIddictConstants.Claims.Subject) ??
                externalUser.FindFirst(ClaimTypes.NameIdentifier) ?? throw new Exception("Unknown userid");
            var claims = externalUser.Claims.ToList();
            // The id claim is dropped so it is not copied into the local identity, where user_id
            // identifies the user instead.
            claims.Remove(userIdClaim);
            
            // The indexer throws KeyNotFoundException if the properties have no "scheme" item.
            var provider = result.Properties.Items["scheme"];
            var providerUserId = userIdClaim.Value;
            var user = await DatabaseOperations.GetUserByExternalLoginAsync(_workflowServerRuntime.WorkflowRuntime, providerUserId, provider, tenantId).ConfigureAwait(false);
            return (user, provider, providerUserId, claims);
        }

        private void ProcessLoginCallbackForOidc(AuthenticateResult externalResult,
            List<Claim> localClaims,
            AuthenticationProperties localSignInProps)
        {
            var idToken = externalResult.Properties.GetTokenValue("backchannel_id_token");
            if (idToken != null)
            {
                localSignInProps.StoreTokens(new[] { new AuthenticationToken { Name = "id_token", Value = idToken } });
            }
        }

        private async Task<List<Claim>> FillClaims(HttpContext context, RenvoVio.WorkflowServer.Model.User user, List<Claim> claims)
        {
            claims.Add(new Claim("user_id", user.Id.ToString()));
            if (!string.IsNullOrEmpty(user.Phone)) claims.Add(new Claim("phone_number", user.Phone));
            if (user.HasAdminRole()) claims.Add(new Claim("admin_panel_access", true.ToString()));
            var externals = user.Credentials.Where(x => x.AuthType == AuthTypes.External);
            if (externals.Any())
            {
                
                var providers = await GetExternalProvidersAsync(context).ConfigureAwait(false);
                claims.Add(new Claim("ext_logins", JsonConvert.SerializeObject(externals.Select(x =>
                {
                    // The provider's id and name fall back to the stored provider name when no
                    // scheme with that name is registered.
                    var p = providers.FirstOrDefault(p => p.Name == x.ExternalProviderName);
                    return new
                    {
                        id = p?.Name ?? x.ExternalProviderName,
                        name = p?.DisplayName ?? x.ExternalProviderName,
                        credential_id = x.Id
                    };
                })), "json"));
            }
            else
            {
                // Users without external logins still get the claim, as the JSON text "[]".
                claims.Add(new Claim("ext_logins", JsonConvert.SerializeObject(Array.Empty<string>()), "json"));
            }

            return claims;
        }
    }
}
