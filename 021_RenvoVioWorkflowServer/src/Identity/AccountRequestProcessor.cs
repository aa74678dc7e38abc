/*
 * Serves the account endpoints named by the command string, using the request's query parameters
 * and the IdentityServer interaction service. "external" lists sign-in providers as JSON.
 * "challenge-external" validates the return URL and starts the provider challenge, carrying the
 * return URL and scheme in the authentication properties. "callback" hands off to the external
 * logon service, which reads those properties back. "logout" signs out and redirects, and any
 * other command yields 404.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using System;
using System.Linq;
using System.Threading.Tasks;
using IdentityServer4.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using RenvoVio.WorkflowServer.Helpers;

namespace RenvoVio.WorkflowServer.Identity
{
    public class AccountRequestProcessor
    {
        public const string External = "external";
        public const string ChallengeExternal = "challenge-external";
        public const string Callback = "callback";
        public const string Logout = "logout";

        public static async Task<ServerResponse> ProcessRequestAsync(WorkflowServerRuntime workflowServer, HttpContext httpContext, string command)
        {
            // Query keys are lower-cased so lookups below ignore case; two keys differing only by
            // case make ToDictionary throw, and repeated values are comma-joined by
            // StringValues.ToString.
            var query =
                httpContext.Request.Query.ToDictionary(c => c.Key.ToLower(), c => c.Value.ToString());

            var interaction =
                httpContext.RequestServices.GetService<IdentityServer4.Services.IIdentityServerInteractionService>();

            switch (command)
            {
                case External:
                    var providers = await workflowServer.ExternalLogonService.GetExternalProvidersAsync(httpContext).ConfigureAwait(false);
                    return new StringServerResponse(JsonConvert.SerializeObject(providers), "application/json");
                case ChallengeExternal:
                    // The indexer throws KeyNotFoundException when no "name" parameter is present,
                    // so a scheme name is required.
                    string schemeName = query["name"];

                    query.TryGetValue("tenantid", out string tenantId);

                    query.TryGetValue("returnurl", out string returnUrl);

                    // An empty return URL falls back to the form manager's default; a non-empty
                    // one must be local or accepted by IdentityServer, otherwise the request
                    // fails.
                    if (string.IsNullOrEmpty(returnUrl))
                        returnUrl = workflowServer.FormManager.GetDefaultRedirectUrl(httpContext);
                    else if (!IsLocalUrl(returnUrl) && !interaction.IsValidReturnUrl(returnUrl))
                        throw new Exception("invalid return URL");

                    string callbackUrl = $"{workflowServer.GetServerUrl()}/account/callback";
                    if (!string.IsNullOrEmpty(tenantId))
                        callbackUrl += $"?tenantId={tenantId}";

                    // ExternalLogonService.CallbackAsync reads "scheme" and "returnUrl" back from
                    // these properties after the provider returns.
                    var authenticationProerties =
                        new AuthenticationProperties
                        {
                            RedirectUri = callbackUrl,
                            Items =
                            {
                                {"returnUrl", returnUrl},
                                {"scheme", schemeName}
                            }
                        };

                    await httpContext.ChallengeAsync(schemeName, authenticationProerties).ConfigureAwait(false);

                    // The status code is whatever the challenge handler set on the response,
                    // typically a redirect to the provider.
                    return new EmptyServerResponse(httpContext.Response.StatusCode);
                case Callback:
                    var redirectUrl = await workflowServer.ExternalLogonService.CallbackAsync(httpContext).ConfigureAwait(false);
                    return new RedirectServerResponse(redirectUrl);
                case Logout:
                    query.TryGetValue("logoutid", out string logoutId);
                    var events = httpContext.RequestServices.GetService<IdentityServer4.Services.IEventService>();
                    // Signing out ends the local session before the logout context is read; the
                    // logout id may be absent, in which case it is passed as null.
                    await httpContext.SignOutAsync().ConfigureAwait(false);
                    
                    var logoutContext = await interaction.GetLogoutContextAsync(logoutId).ConfigureAwait(false);
                    // Without a logout context or a post-logout URI, the user is sent to the
                    // server's path base.
                    var redirectLogoutUrl = logoutContext?.PostLogoutRedirectUri ?? workflowServer.ServerSettings.PathBase;

                    // The event is raised only when this request's principal was authenticated,
                    // using its subject id and display name.
                    if (httpContext.User?.Identity?.IsAuthenticated == true)
                        await events.RaiseAsync(new IdentityServer4.Events.UserLogoutSuccessEvent(httpContext.User.GetSubjectId(), httpContext.User.GetDisplayName())).ConfigureAwait(false);
                    return new RedirectServerResponse(redirectLogoutUrl);
                default:
                    return new EmptyServerResponse(404);
            }
        }

        /// <summary>
        /// Treats only app-relative paths as local: "/" and "/home" pass, "//x" and "/\x" fail;
        /// "~/" and "~/a" pass, "~//x" fails; absolute URLs and anything else return false.
        /// </summary>
        private static bool IsLocalUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return false;

            switch (url[0])
            {
                case '/':
                    if (url.Length == 1)
                        return true;

                    if (url[1] != '/' && url[1] != '\\')
                        return true;

                    break;
                case '~' when url.Length > 1 && url[1] == '/':
                    if (url.Length == 2)
                        return true;


                    if (url[2] != '/' && url[2] != '\\')
                        return true;

                    break;
            }

            return false;
        }
    }
}
