/*
 * SignalR hub that answers code-completion requests. Get asks the runtime's autocomplete provider
 * for matches to a pattern, given usings and variables. It sends the result only to the calling
 * client under the LoadData method name and echoes the client's id so each reply can be paired
 * with its request.
 */
using Microsoft.AspNetCore.SignalR;
using RenvoVio.Logging;
using RenvoVio.WorkflowServer.Logging;
using System.Collections.Generic;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Runtime.CodeAutocomplete;

namespace RenvoVio.WorkflowServer.Hubs
{
    public class AutocompleteHub : Hub
    {
        private readonly WorkflowServerRuntime _wfServer;
        public const string LoadData = "LoadData";
        public const string SignalRUrl = "/autocomplete-hub";

        public AutocompleteHub(WorkflowServerRuntime wfServer)
        {
            _wfServer = wfServer;
        }

        public async Task Get(string pattern, List<string> usings, List<AutocompleteVariable> variables, int id)
        {
            try
            {
                _wfServer.WorkflowRuntime.CodeAutocompleteProvider.RunInitTask();
                var result = _wfServer.WorkflowRuntime.CodeAutocompleteProvider.Get(pattern, usings, variables);
                await Clients.Caller.SendAsync(LoadData, new { id, data = result }).ConfigureAwait(false);
            }
            catch (System.Exception e)
            {
                // Errors are logged and not rethrown, so on failure the caller gets no reply at
                // all.
                var logger = _wfServer.LoggerFactory.Create(_wfServer.WorkflowRuntime, new LogPersistenceProvider(_wfServer.WorkflowRuntime));
                logger.Error(e, $"{nameof(AutocompleteHub)} - {nameof(Get)}");
            }
        }
    }
}
