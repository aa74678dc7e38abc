/*
 * Completes external sign-in and lists external providers. CallbackAsync reads the temporary
 * external cookie, finds the local user by provider and provider user id or creates one through
 * the credentials processor, then signs in through IdentityServer. It then removes the external
 * cookie, raises a login success event and returns the URL to redirect to. The provider scheme and
 * return URL come from the properties set when the challenge was started, and the tenant id comes
 * from the callback query string.
 */
using IdentityModel;
using IdentityServer4;
using IdentityServer4.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using RenvoVio.WorkflowServer.Model;

namespace RenvoVio.WorkflowServer.Identity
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
            var result = await httpContext.AuthenticateAsync(IdentityServerConstants.ExternalCookieAuthenticationScheme).ConfigureAwait(false);
            // A missing or failed external cookie result stops the callback with an exception.
            if (!(result?.Succeeded == true))
                throw new System.Exception("External authentication error");

            var query =
                httpContext.Request.Query.ToDictionary(c => c.Key.ToLower(), c => c.Value.ToString());
            
            // The tenant id arrives in the callback URL's query; when absent it is null and
            // lookups run without a tenant.
            var tenantId = query.TryGetValue("tenantid", out string _tenantId) ? _tenantId : null;

            IEnumerable<Claim> externalClaims;
            string provider;
            string providerUserId;
            (User user, provider, providerUserId, externalClaims) = await FindUserFromExternalProviderAsync(result, tenantId).ConfigureAwait(false);

            if (user == null)
                user = await _workflowServerRuntime.ExternalCredentialsProcessor.UserFromCredentialsAsync(provider, providerUserId, externalClaims, tenantId).ConfigureAwait(false);

            var localClaims = new List<Claim>();

            var localSignInProps = new AuthenticationProperties();
            ProcessLoginCallbackForOidc(result, localClaims, localSignInProps);
            
            // The IdentityServer subject is the local user's id, not the provider's id; the
            // provider scheme is recorded as the identity provider.
            var isuser = new IdentityServerUser(user.Id.ToString())
            {
                DisplayName = user.Name,
                IdentityProvider = provider,
                AdditionalClaims = localClaims
            };

            await httpContext.SignInAsync(isuser, localSignInProps).ConfigureAwait(false);

            // The external cookie is only needed until the local sign-in is done, so it is removed
            // afterwards.
            await httpContext.SignOutAsync(IdentityServerConstants.ExternalCookieAuthenticationScheme).ConfigureAwait(false);

            // A return URL stored with the challenge wins; otherwise the form manager's default is
            // used.
            string returnUrl = result.Properties.GetString("returnUrl") ?? _workflowServerRuntime.FormManager.GetDefaultRedirectUrl(httpContext);

            var interaction = httpContext.RequestServices.GetService<IIdentityServerInteractionService>();
            var events = httpContext.RequestServices.GetService<IEventService>();

            // The authorization context is null when the return URL is not an IdentityServer
            // authorize request, in which case the event carries no client id.
            var context = await interaction.GetAuthorizationContextAsync(returnUrl).ConfigureAwait(false);
            await events.RaiseAsync(new IdentityServer4.Events.UserLoginSuccessEvent(provider, providerUserId, user.Id.ToString(), user.Name, true, context?.Client?.ClientId)).ConfigureAwait(false);

            return returnUrl;
        }

        /// <summary>
        /// Only schemes with a non-blank display name count as selectable providers; when no scheme
        /// provider is registered an empty list is returned. The Select is lazy and runs when the
        /// result is enumerated.
        /// </summary>
        public async Task<IEnumerable<ExternalLoginProviderInfo>> GetExternalProvidersAsync(HttpContext httpContext)
        {
            var manager = httpContext.RequestServices.GetService<IAuthenticationSchemeProvider>();

            if (manager == null) return new List<ExternalLoginProviderInfo>();

            return (await manager.GetAllSchemesAsync().ConfigureAwait(false))
                .Where(x => !string.IsNullOrWhiteSpace(x.DisplayName))
                .Select(x => new ExternalLoginProviderInfo
                {
                    Name = x.Name,
                    DisplayName = x.DisplayName
                });
        }

        private async Task<(User user,string provider, string providerUserId ,IEnumerable<Claim> externalClaims)> FindUserFromExternalProviderAsync(AuthenticateResult result, string tenantId)
        {
            var externalUser = result.Principal;
            // The subject claim is preferred over the name identifier; if neither exists the
            // sign-in fails.
            var userIdClaim = externalUser.FindFirst(JwtClaimTypes.Subject) ??
                              externalUser.FindFirst(ClaimTypes.NameIdentifier) ?? 
                              throw new System.Exception("Unknown userid");

            var claims = externalUser.Claims.ToList();
            // The id claim is dropped so the remaining claims passed on to user creation do not
            // repeat it.
            claims.Remove(userIdClaim);

            // The indexer throws when "scheme" is missing, so the callback depends on the
            // challenge having stored it.
            var provider = result.Properties.Items["scheme"];
            var providerUserId = userIdClaim.Value;

            var user = await DatabaseOperations.GetUserByExternalLoginAsync(_workflowServerRuntime.WorkflowRuntime, providerUserId, provider, tenantId).ConfigureAwait(false);
            return (user: user, provider: provider, providerUserId: providerUserId, externalClaims: claims);
        }

        /// <summary>
        /// Carries the external session id claim into the local claims and stores the external
        /// id_token in the local sign-in properties, when each is present.
        /// </summary>
        private void ProcessLoginCallbackForOidc(AuthenticateResult externalResult, List<Claim> localClaims, AuthenticationProperties localSignInProps)
        {
            var sid = externalResult.Principal.Claims.FirstOrDefault(x => x.Type == JwtClaimTypes.SessionId);
            if (sid != null)
            {
                localClaims.Add(new Claim(JwtClaimTypes.SessionId, sid.Value));
            }

            var id_token = externalResult.Properties.GetTokenValue("id_token");
            if (id_token != null)
            {
                localSignInProps.StoreTokens(new[] { new AuthenticationToken { Name = "id_token", Value = id_token } });
            }
        }
    }
}
