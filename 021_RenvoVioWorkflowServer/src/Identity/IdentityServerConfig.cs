/*
 * Builds the IdentityServer model of identity resources, API scopes, API resources and four
 * clients. The clients are built from the host and redirect lists that
 * IdentityExtensions.ConfigureIdentityServer computes at startup. Scope names here must match the
 * scopes the local API schemes expect and the names in each client's AllowedScopes, because
 * IdentityServer issues a scope only when it is both defined and allowed. Each method builds a new
 * list on every call.
 */
using System.Collections.Generic;
using System.Linq;
using IdentityServer4;
using IdentityServer4.Models;

namespace RenvoVio.WorkflowServer.Identity
{
    public static class IdentityServerConfig
    {
        /// <summary>
        /// Besides the standard openid, profile and email resources, two custom ones expose the
        /// "roles" and "ext_logins" claims when a client requests the Roles or ExternalLogins
        /// scope.
        /// </summary>
        public static IEnumerable<IdentityResource> GetIdentityResources()
        {
            var result = new List<IdentityResource>();
            result.Add(new global::IdentityServer4.Models.IdentityResources.OpenId());
            result.Add(new global::IdentityServer4.Models.IdentityResources.Profile());
            result.Add(new global::IdentityServer4.Models.IdentityResources.Email());
            result.Add(new IdentityResource
            {
                DisplayName = "Your roles",
                Name = "Roles",
                Emphasize = true,
                UserClaims = new[] { "roles" }
            });
            result.Add(new IdentityResource
            {
                DisplayName = "Your external logins",
                Name = "ExternalLogins",
                Emphasize = true,
                UserClaims = new[] { "ext_logins" }
            });

            return result;
        }

        public static IEnumerable<ApiScope> GetApiScopes()
        {
            var result = new List<ApiScope>();
            result.Add(new ApiScope(name: "WorkflowApi"));
            result.Add(new ApiScope(name: "AdminPanel"));
            result.Add(new ApiScope(name: "Designer"));
            // Forms is the only scope that lists user claims, so its access tokens carry role and
            // ext_logins.
            result.Add(new ApiScope(name: "Forms", userClaims: new[] { "role", "ext_logins" }));

            return result;
        }

        /// <summary>
        /// Each API resource groups the scope of the same name; the Forms resource also lists role
        /// and ext_logins as its claims.
        /// </summary>
        public static IEnumerable<ApiResource> GetApiResources()
        {
            var result = new List<ApiResource>();
            result.Add(new ApiResource("WorkflowApi") { Scopes = { "WorkflowApi" } });
            result.Add(new ApiResource("AdminPanel") { Scopes = { "AdminPanel" } });
            result.Add(new ApiResource("Designer") { Scopes = { "Designer" } });
            result.Add(new ApiResource("Forms", new[] { "role", "ext_logins" })
                { Scopes = { "Forms" } });
            return result;
        }

        /// <summary>
        /// Each redirect URL goes unchanged into both lists, and each host adds itself plus three
        /// suffixed paths. Example: host "" adds "", "/silentRenew.html" and
        /// "/formssignincallback.html" to the first list, and "", "/login" and
        /// "/formssignoutcallback.html" to the second.
        /// </summary>
        public static IEnumerable<Client> GetClients(List<string> allowedHosts, List<string> allowedRedirects,
            List<string> allowedRedirectsMobile = null)
        {
            // Despite its name, allowedCorsOrigins becomes RedirectUris, and allowedRedirectsLocal
            // becomes PostLogoutRedirectUris, of the forms and admin clients.
            var allowedCorsOrigins = new List<string>();
            var allowedRedirectsLocal = new List<string>();
            foreach (var redirect in allowedRedirects)
            {
                allowedCorsOrigins.Add(redirect);
                allowedRedirectsLocal.Add(redirect);
            }

            foreach (var host in allowedHosts)
            {
                allowedCorsOrigins.Add(host);
                allowedCorsOrigins.Add(host + "/silentRenew.html");
                allowedCorsOrigins.Add(host + "/formssignincallback.html");
                allowedRedirectsLocal.Add(host);
                allowedRedirectsLocal.Add(host + "/login");
                allowedRedirectsLocal.Add(host + "/formssignoutcallback.html");
            }

            // A null mobile list falls back to a single custom-scheme redirect.
            if (allowedRedirectsMobile == null)
            {
                allowedRedirectsMobile = new List<string> { "workflowserver:/oauthredirect" };
            }

            // mobile is a public client using password or PKCE code grants, with offline access.
            // admin is a public code-flow client that shares forms' redirect lists. workflowapi
            // uses client credentials with a secret of type "AccessToken" that has no value.
            var result = new List<Client>
            {
                new Client
                {
                    // forms uses the implicit flow with tokens sent through the browser. Its CORS
                    // origins drop blank hosts, so in the empty-host case it has no allowed
                    // origins.
                    ClientId = "forms",
                    ClientName = "Forms",
                    AllowedGrantTypes = GrantTypes.Implicit,
                    AllowAccessTokensViaBrowser = true,
                    RequireConsent = false,
                    RedirectUris = allowedCorsOrigins,
                    UpdateAccessTokenClaimsOnRefresh = true,
                    PostLogoutRedirectUris = allowedRedirectsLocal,
                    AllowedScopes =
                    {
                        "openid",
                        "profile",
                        "Forms",
                        "Designer",
                        "email",
                        "Roles",
                        "ExternalLogins"
                    },
                    AllowedCorsOrigins = allowedHosts.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray(),
                },
                new Client
                {
                    ClientId = "mobile",
                    ClientName = "Mobile",
                    RequireClientSecret = false,
                    RedirectUris = allowedRedirectsMobile,
                    AllowedGrantTypes = new[] { "password", "authorization_code" },
                    RequireConsent = false,
                    RequirePkce = true,
                    AllowedScopes = new List<string>
                    {
                        "openid",
                        "profile",
                        "IdentityServerApi"
                    },
                    AllowOfflineAccess = true,
                },
                new Client
                {
                    ClientId = "admin",
                    ClientName = "Admin",
                    AllowedGrantTypes = GrantTypes.Code,
                    RequireClientSecret = false,
                    AllowAccessTokensViaBrowser = true,
                    RequireConsent = false,
                    RedirectUris = allowedCorsOrigins,
                    PostLogoutRedirectUris = allowedRedirectsLocal,
                    AllowedScopes =
                    {
                        "openid",
                        "profile",
                        "AdminPanel",
                        "Designer",
                        "WorkflowApi"
                    },
                    AllowedCorsOrigins = allowedHosts.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray()
                },
                new Client
                {
                    ClientId = "workflowapi",
                    ClientName = "WorkflowAPI",
                    AllowedGrantTypes = GrantTypes.ClientCredentials,
                    ClientSecrets = { new Secret { Type = "AccessToken" } },
                    AllowedScopes = { "openid", "profile", "WorkflowApi" },
                    AllowedCorsOrigins = allowedHosts.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray()
                }
            };

            return result;
        }
    }
}
