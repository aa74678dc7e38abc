using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace RenvoVio.WorkflowServer
{
    public partial class WorkflowServerRuntime
    {
        /// <summary>
        /// /workflowapi/{operation}/{id}: the engine's operations for client applications.
        /// </summary>
        public async Task<ServerResponse> WorkflowApiProcessingAsync(HttpRequest request, string operation, string id)
        {
            object result;
            switch (operation?.ToLower())
            {
                default:
                    result = new FailResponse("Unknown operation: " + operation + "!");
                    break;
            }

            return new JsonServerResponse(JsonConvert.SerializeObject(await Task.FromResult(result).ConfigureAwait(false)));
        }
    }
}
