/*
 * Registers OpenIddict client applications at startup. Credentials are gathered from settings,
 * from SeedAdditionalClients and from a built-in "admin" client. One shared list of redirect and
 * post-logout URIs is built, and then each client is deleted and recreated so that its stored
 * registration matches the current settings. SeedAdditionalClients must run before
 * SeedClientsCredentialsAsync for its clients to be included, and nothing is seeded when the
 * OpenIddict server is disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using OpenIddict.Abstractions;

namespace RenvoVio.WorkflowServer.OpenIddict
{
    internal class OpenIddictClientSeeder
    {
        private const string AdminSecret = "<admin-client-secret>";
        private IReadOnlyCollection<ClientCredential> _additionalClientCredentials = Array.Empty<ClientCredential>();

        internal void SeedAdditionalClients(params ClientCredential[] clientCredentials)
        {
            // A null params array becomes empty, so the concatenation in CollectClientCredentials
            // needs no null check.
            _additionalClientCredentials = clientCredentials ?? Array.Empty<ClientCredential>();
        }

        internal async Task SeedClientsCredentialsAsync(ServerSettings settings, IServiceProvider services)
        {
            if (settings.DisableOpenIddictServer) return;

            // The application manager is resolved inside a fresh scope because it is a scoped
            // service, and this runs outside any request.
            using var scope = services.CreateScope();
            var manager = scope.ServiceProvider.GetRequiredService<IOpenIddictApplicationManager>();

            var (redirectUris, postLogoutRedirectUris) = BuildRedirectUris(settings);
            var clientCredentials = CollectClientCredentials(settings);

            foreach (var credential in clientCredentials)
            {
                await RecreateClientAsync(manager, credential, redirectUris, postLogoutRedirectUris);
            }
        }

        private IEnumerable<ClientCredential> CollectClientCredentials(ServerSettings settings)
        {
            // The order is settings, then additional clients, then admin; the last entry per
            // ClientId wins. So settings ("web","a") plus additional ("web","b") yields "web" with
            // secret "b", and the built-in admin overrides any configured "admin". Grouping uses
            // ordinal, case-sensitive string equality.
            return (settings.OpenIddictServerSettings?.ClientCredentials ?? Enumerable.Empty<ClientCredential>())
                .Concat(_additionalClientCredentials)
                .Append(new ClientCredential("admin", AdminSecret))
                .GroupBy(c => c.ClientId)
                .Select(g => g.Last())
                .ToArray();
        }

        private (List<string> redirectUris, List<string> postLogoutRedirectUris) BuildRedirectUris(ServerSettings settings)
        {
            var redirectUris = new List<string>();
            var postLogoutRedirectUris = new List<string>();
            var serverSettings = settings?.OpenIddictServerSettings;
            if (settings == null || serverSettings == null) return (redirectUris, postLogoutRedirectUris);

            // Explicit redirect URLs serve as both sign-in and post-logout targets.
            if (serverSettings.RedirectUrls is { Length: > 0 })
            {
                redirectUris.AddRange(serverSettings.RedirectUrls);
                postLogoutRedirectUris.AddRange(serverSettings.RedirectUrls);
            }

            // A "*" entry turns off host-derived URIs. For host H and PathBase "/wf/", the
            // redirects are "H/wf" and "H/wf/silentRenew.html", and the post-logout targets are
            // "H/wf" and "H/wf/login".
            if (serverSettings.RedirectHosts is { Length: > 0 } && !serverSettings.RedirectHosts.Contains("*"))
            {
                foreach (var host in serverSettings.RedirectHosts)
                {
                    var uriOrigin = host + settings.PathBase.TrimEnd('/');
                    redirectUris.Add(uriOrigin);
                    redirectUris.Add(uriOrigin + @"/silentRenew.html");
                    postLogoutRedirectUris.Add(uriOrigin);
                    postLogoutRedirectUris.Add(uriOrigin + @"/login");
                }
            }
            return (redirectUris, postLogoutRedirectUris);
        }

        private async Task RecreateClientAsync(IOpenIddictApplicationManager manager,
            ClientCredential credential,
            IEnumerable<string> redirectUris,
            IEnumerable<string> postLogoutRedirectUris)
        {
            // The existing client is removed and a new one is created, so a secret, URI or
            // permission change in settings replaces the stored registration.
            var client = await manager.FindByClientIdAsync(credential.ClientId).ConfigureAwait(false);
            if (client != null)
            {
                await manager.DeleteAsync(client).ConfigureAwait(false);
            }

            var descriptor = CreateApplicationDescriptor(credential, redirectUris, postLogoutRedirectUris);
            await manager.CreateAsync(descriptor).ConfigureAwait(false);
        }

        private OpenIddictApplicationDescriptor CreateApplicationDescriptor(ClientCredential credential,
            IEnumerable<string> redirectUris,
            IEnumerable<string> postLogoutRedirectUris)
        {
            // The display name is the client id with its first letter upper-cased, and every
            // client requires explicit user consent.
            var descriptor = new OpenIddictApplicationDescriptor
            {
                ClientId = credential.ClientId,
                ClientSecret = credential.ClientSecret,
                DisplayName = Capitalize(credential.ClientId),
                ConsentType = "explicit"
            };

            descriptor.Permissions.UnionWith(GetDefaultPermissions(descriptor.ClientId));
            // new Uri throws on a relative or malformed entry, which stops seeding of the
            // remaining clients.
            foreach (var uri in redirectUris) descriptor.RedirectUris.Add(new Uri(uri));
            foreach (var uri in postLogoutRedirectUris) descriptor.PostLogoutRedirectUris.Add(new Uri(uri));
            return descriptor;
        }

        private IEnumerable<string> GetDefaultPermissions(string clientId)
        {
            var permissions = new List<string>
            {
                OpenIddictConstants.Permissions.Endpoints.Authorization,
                OpenIddictConstants.Permissions.Endpoints.EndSession,
                OpenIddictConstants.Permissions.Endpoints.Token,
                OpenIddictConstants.Permissions.GrantTypes.AuthorizationCode,
                OpenIddictConstants.Permissions.ResponseTypes.Code,
                OpenIddictConstants.Permissions.Scopes.Email,
                OpenIddictConstants.Permissions.Scopes.Profile,
                OpenIddictConstants.Permissions.Scopes.Roles,
                OpenIddictConstants.Permissions.Prefixes.Scope + "AdminPanel",
                OpenIddictConstants.Permissions.Prefixes.Scope + "Designer",
                OpenIddictConstants.Permissions.Prefixes.Scope + "WorkflowApi"
            };
            // Every client except admin, matched case-insensitively, also gets the client
            // credentials grant.
            if (!clientId.Equals("admin", StringComparison.OrdinalIgnoreCase))
            {
                permissions.Add(OpenIddictConstants.Permissions.GrantTypes.ClientCredentials);
            }
            return permissions;
        }

        /// <summary>
        /// "admin" gives "Admin"; a null or empty value is returned unchanged.
        /// </summary>
        private static string Capitalize(string value) => string.IsNullOrEmpty(value) 
            ? value 
            : char.ToUpper(value[0]) + value.Substring(1, value.Length - 1);
    }
}
