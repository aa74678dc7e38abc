/*
 * Accepts a redirect or post-logout URI when it is absolute and some URI registered on the client
 * has the same scheme, host and port. Path and query are not compared, so a registered https
 * address on port 443 admits any path on that host and port.
 */
using System;
using System.Threading.Tasks;
using IdentityServer4.Models;
using IdentityServer4.Validation;
using System.Linq;

namespace RenvoVio.WorkflowServer.Identity
{
    public class HostRedirectUriValidator : IRedirectUriValidator
    {
        public Task<bool> IsPostLogoutRedirectUriValidAsync(string requestedUri, Client client)
        {
            Uri parsedUri;
            // A relative or unparsable requested URI returns false; registered entries that do not
            // parse as absolute URIs never match.
            if (Uri.TryCreate(requestedUri, UriKind.Absolute, out parsedUri))
            {
                return Task.FromResult(
                    client.PostLogoutRedirectUris.Any(u => Uri.TryCreate(u, UriKind.Absolute, out var uri) &&
                                                           uri.Scheme == parsedUri.Scheme &&
                                                           uri.Host == parsedUri.Host && uri.Port == parsedUri.Port));
            }

            return Task.FromResult(false);
        }

        public Task<bool> IsRedirectUriValidAsync(string requestedUri, Client client)
        {
            Uri parsedUri;
            if (Uri.TryCreate(requestedUri, UriKind.Absolute, out parsedUri))
            {
                // Same origin check as for post-logout URIs, but against the client's redirect
                // URIs.
                return Task.FromResult(
                    client.RedirectUris.Any(u => Uri.TryCreate(u, UriKind.Absolute, out var uri) &&
                                                           uri.Scheme == parsedUri.Scheme && 
                                                           uri.Host == parsedUri.Host && uri.Port == parsedUri.Port));
            }

            return Task.FromResult(false);
        }
    }
}
