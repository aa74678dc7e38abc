/*
 * Routes a flow request either to an existing process instance or to the start of a business flow.
 * When Id parses as a GUID, the process is loaded with its parameters and the user's form for it
 * is resolved. The request then goes to WorkflowController.ProcessingInstanceAsync. Otherwise the
 * flow named by Name is looked up together with its scheme and form, and
 * WorkflowController.ProcessingSchemeAsync handles the start. RequestOptions carries the request
 * data and offers parameter lookups that return null for absent keys.
 */
using System.IO;
using System.Security.Claims;
using System.Threading.Tasks;
using RenvoVio.WorkflowServer.Model;
using System;
using System.Collections.Generic;

namespace RenvoVio.WorkflowServer.Forms
{
    public class FlowController
    {
        public static async Task<ServerResponse> ProcessingAsync(WorkflowServerRuntime serverRuntime, RequestOptions options, ClaimsPrincipal user, bool isTemplateRequest, bool embedded)
        {
            if (!string.IsNullOrEmpty(options.Id) && Guid.TryParse(options.Id, out var processId))
            { 
                var pi = await serverRuntime.WorkflowRuntime.GetProcessInstanceAndFillProcessParametersAsync(processId).ConfigureAwait(false);
                var processForm = await FormOperations.GetFormForProcessAsync(serverRuntime, pi, options.UserId).ConfigureAwait(false);
                		
                if (processForm == null)
                    throw new Exception($"Can't find a form for process {pi.ProcessId}");
                                
                return await WorkflowController.ProcessingInstanceAsync(serverRuntime, options, processForm, pi, user, isTemplateRequest, embedded).ConfigureAwait(false);
            }

            // A non-GUID Id becomes the command only when no command was given. Id is then cleared
            // so the scheme handler cannot take it for a process id, which is why the copy must
            // come first.
            if (options.Command == null)
            {
                options.Command = options.Id;
            }

            options.Id = null;

            if (string.IsNullOrEmpty(options.Name))
            {
                throw new Exception("The business flow is not found!");
            }
            
            var flow = await BusinessFlow.GetFlowAsync(serverRuntime.WorkflowRuntime, options.Name).ConfigureAwait(false);

            if (flow == null)
            {
                throw new Exception("The business flow " + options.Name + " is not found!");
            }

            var scheme = await DatabaseOperations.GetSchemeAsync(serverRuntime.WorkflowRuntime, flow.Scheme).ConfigureAwait(false);

            if (scheme == null)
            {
                throw new Exception("The scheme " + options.Name + " is not found!");
            }

            var form =  await BusinessFlow.GetFormAsync(serverRuntime, flow, null, options.UserId).ConfigureAwait(false);

            if (form == null)
            {
                // A missing form returns a text response rather than throwing, unlike a missing
                // flow or scheme.
                return new StringServerResponse("Form not found for this flow", "text/html; charset=UTF-8");
            }
            
            return await WorkflowController.ProcessingSchemeAsync(serverRuntime, options, scheme, form, user, flow.Name, isTemplateRequest, embedded).ConfigureAwait(false);
        }
    }

    public class RequestOptions
    {
        public string Name;
        public string
            Id;

        public string Command;
        public string UserId;
        public string Method;
        public Dictionary<string, string> Parameters;

        public Stream FileStream;

        /// <summary>
        /// Parameters must be set before calling, because ContainsKey is called on it directly.
        /// </summary>
        public string GetOperation()
        {
            if (!Parameters.ContainsKey("__operation"))
                return null;

            return Parameters["__operation"];
        }

        public string GetParameter(string name)
        {
            if (!Parameters.ContainsKey(name))
                return null;

            return Parameters[name];
        }
    }
}
