/*
 * Contract for listing external login providers for an HTTP request and handling the provider
 * callback, which yields a string.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;

namespace RenvoVio.WorkflowServer.Identity
{
    public interface IExternalLogonService
    {
        Task<IEnumerable<ExternalLoginProviderInfo>> GetExternalProvidersAsync(HttpContext httpContext);

        Task<string> CallbackAsync(HttpContext httpContext);
    }
}
