using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace RenvoVio.WorkflowServer
{
    public partial class WorkflowServerRuntime
    {
        /// <summary>
        /// /designerapi: hands the request to the engine's designer API, the way the Workflow API's
        /// designer endpoint does; an error comes back as its message with status 500.
        /// </summary>
        public async Task<ServerResponse> DesignerApiProcessingAsync(HttpRequest request)
        {
            var parameters = await ReadParametersAsync(request, true).ConfigureAwait(false);
            var file = request.HasFormContentType ? request.Form.Files.FirstOrDefault()?.OpenReadStream() : null;

            try
            {
                var (response, isException) = await WorkflowRuntime.DesignerAPIAsync(parameters, file, true).ConfigureAwait(false);
                var serverResponse = new StringServerResponse(response ?? string.Empty, "application/json; charset=UTF-8");
                if (isException)
                {
                    serverResponse.StatusCode = StatusCodes.Status500InternalServerError;
                }

                return serverResponse;
            }
            finally
            {
                file?.Dispose();
            }
        }

        /// <summary>
        /// Query values first, then form values; a key present in both keeps both (comma-joined).
        /// </summary>
        private static async Task<NameValueCollection> ReadParametersAsync(HttpRequest request, bool lowerCaseKeys)
        {
            var parameters = new NameValueCollection();
            foreach (var (key, value) in request.Query)
            {
                parameters.Add(lowerCaseKeys ? key.ToLower() : key, value.ToString());
            }

            if (request.HasFormContentType)
            {
                var form = await request.ReadFormAsync().ConfigureAwait(false);
                foreach (var (key, value) in form)
                {
                    parameters.Add(lowerCaseKeys ? key.ToLower() : key, value.ToString());
                }
            }

            return parameters;
        }
    }
}
