using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace RenvoVio.WorkflowServer
{
    public partial class WorkflowServerRuntime
    {
        /// <summary>
        /// /configapi: the query and form values go to ConfigApi with the first uploaded file. A
        /// ServerResponse passes as it is, a StreamResponse becomes a file download and anything
        /// else is written as JSON.
        /// </summary>
        public async Task<ServerResponse> ConfigApiProcessingAsync(HttpRequest request)
        {
            var form = await ReadParametersAsync(request, false).ConfigureAwait(false);
            var file = request.HasFormContentType ? request.Form.Files.FirstOrDefault()?.OpenReadStream() : null;

            try
            {
                var result = await ConfigApi.ConfigAPI(this, request, form, file).ConfigureAwait(false);
                return ToServerResponse(result);
            }
            finally
            {
                file?.Dispose();
            }
        }

        private static ServerResponse ToServerResponse(object result)
        {
            switch (result)
            {
                case ServerResponse serverResponse:
                    return serverResponse;
                case StreamResponse streamResponse:
                    return new StreamFileServerResponse(streamResponse.Stream, streamResponse.FileName);
                case Api.Result apiResult:
                    return new JsonServerResponse(apiResult.ToString());
                default:
                    return new JsonServerResponse(JsonConvert.SerializeObject(result));
            }
        }
    }
}
