/*
 * Validates redirect URIs when no redirect hosts are configured. A requested URI is valid only if
 * it equals the current request's scheme and host followed by one of the client's registered
 * paths. Because ConfigureIdentityServer supplies an empty host, those paths look like "/login",
 * so only redirects back to the same server pass.
 */
using System.Linq;
using System.Threading.Tasks;
using IdentityServer4.Models;
using IdentityServer4.Validation;
using Microsoft.AspNetCore.Http;

namespace RenvoVio.WorkflowServer.Identity
{
    public class SameHostRedirectUriValidator : IRedirectUriValidator
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public SameHostRedirectUriValidator(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public Task<bool> IsPostLogoutRedirectUriValidAsync(string requestedUri, Client client)
        {
            var request = _httpContextAccessor.HttpContext.Request;
            return Task.FromResult(client.PostLogoutRedirectUris.Any(u => requestedUri == $"{request.Scheme}://{request.Host}{u}"));
        }

        /// <summary>
        /// Returns true if the uri is a valid return uri.
        /// </summary>
        /// <param name="requestedUri">The requested URI.</param>
        /// <param name="client">The client.</param>
        /// <returns></returns>
        public Task<bool> IsRedirectUriValidAsync(string requestedUri, Client client)
        {
            var request = _httpContextAccessor.HttpContext.Request;
            return Task.FromResult(client.RedirectUris.Any(u => requestedUri == $"{request.Scheme}://{request.Host}{u}"));
        }
    }
}
