/*
 * Handles OpenIddict server errors by writing a 400 JSON body with error, error_description and
 * error_uri through HttpRequestsProcessor.Respond. The request is then marked handled, so
 * OpenIddict does not write its own error response.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using OpenIddict.Server;

namespace RenvoVio.WorkflowServer.OpenIddict
{
    public class OpenIddictErrorHandler : IOpenIddictServerHandler<OpenIddictServerEvents.ProcessErrorContext>
    {
        private IHttpContextAccessor _contextAccessor;
        
        public OpenIddictErrorHandler(IHttpContextAccessor contextAccessor)
        {
            _contextAccessor = contextAccessor;
        }

        public async ValueTask HandleAsync(OpenIddictServerEvents.ProcessErrorContext context)
        {
            var myContext = _contextAccessor.HttpContext;

            var response = new JsonServerResponse(
                JsonConvert.SerializeObject(new
                {
                    error = context.Error,
                    error_description = context.ErrorDescription,
                    error_uri=context.Response?.ErrorUri,
                }), "application/json", null);
            
            response.StatusCode = 400;
            await HttpRequestsProcessor.Respond(response, myContext.Response);
            // Marking the request handled stops OpenIddict from running its own response handlers
            // after this body has been written.
            context.HandleRequest();
        }
    }
}
