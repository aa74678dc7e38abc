/*
 * Decides whether IdentityServer may redirect to a requested URI after login or logout. A URI
 * passes when it exactly matches one registered for the client, or when it is an absolute http or
 * https URI whose authority equals the host of the current request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IdentityServer4.Models;
using IdentityServer4.Validation;
using Microsoft.AspNetCore.Http;

namespace RenvoVio.WorkflowServer.Identity
{
    /*
    * Redirect uri addresses registered for the client, or pointing to the host of the current request, are allowed. It wasn't allowed by default (in the search of happiness).
    */
    public class VoidHostRedirectUriValidator : IRedirectUriValidator
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public VoidHostRedirectUriValidator(
            IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public Task<bool> IsPostLogoutRedirectUriValidAsync(string requestedUri, Client client)
        {
            return Task.FromResult(IsAllowed(requestedUri, client?.PostLogoutRedirectUris));
        }

        public Task<bool> IsRedirectUriValidAsync(string requestedUri, Client client)
        {
            return Task.FromResult(IsAllowed(requestedUri, client?.RedirectUris));
        }

        /// <summary>
        /// A null or empty URI is refused. Registered URIs must match exactly and with case. The
        /// host fallback needs a live request with a Host header, compares the host without case,
        /// and does not compare the scheme with the request's scheme.
        /// </summary>
        private bool IsAllowed(string requestedUri, ICollection<string> registeredUris)
        {
            if (string.IsNullOrEmpty(requestedUri))
                return false;

            if (registeredUris != null && registeredUris.Contains(requestedUri, StringComparer.Ordinal))
                return true;

            var request = _httpContextAccessor.HttpContext?.Request;
            if (request == null || !request.Host.HasValue)
                return false;

            // Uri.Authority leaves out a scheme's default port. A URI that names port 443 under
            // https therefore matches a request Host without a port, but not one that says ":443".
            return Uri.TryCreate(requestedUri, UriKind.Absolute, out var uri)
                   && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                   && string.Equals(uri.Authority, request.Host.Value, StringComparison.OrdinalIgnoreCase);
        }
    }
}
