/*
 * Contract for listing the external login providers available to a request and for asynchronously
 * handling a provider's callback, which yields a string.
 */
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RenvoVio.WorkflowServer.OpenIddict
{
    public interface IExternalLogonService
    {
        Task<IEnumerable<ExternalLoginProviderInfo>> GetExternalProvidersAsync(HttpContext httpContext);
        Task<string> CallbackAsync(HttpContext httpContext);
    }
}
