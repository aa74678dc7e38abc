using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.WorkflowServer.Callback;

namespace RenvoVio.WorkflowServer.Model
{
    /// <summary>
    /// One callback method (Name) and the callback servers that serve it, by server name. Stored as
    /// global parameters of type "settings".
    /// </summary>
    public class Settings
    {
        private const string ParameterType = "settings";

        public string Name { get; set; }

        public Dictionary<string, CallbackEndpoint> Value { get; set; } = new Dictionary<string, CallbackEndpoint>();

        /// <summary>
        /// With onlyWithEndpoints, settings without any server URL are left out, as the callback
        /// provider has nothing to call for them.
        /// </summary>
        public static async Task<List<Settings>> GetParametersAsync(WorkflowRuntime runtime, bool onlyWithEndpoints = false)
        {
            var settings = await runtime.PersistenceProvider.LoadGlobalParametersAsync<Settings>(ParameterType).ConfigureAwait(false)
                           ?? new List<Settings>();

            foreach (var setting in settings)
            {
                setting.Value ??= new Dictionary<string, CallbackEndpoint>();
            }

            return onlyWithEndpoints
                ? settings.Where(s => s.Value.Values.Any(e => !string.IsNullOrEmpty(e?.Url))).ToList()
                : settings;
        }
    }
}
