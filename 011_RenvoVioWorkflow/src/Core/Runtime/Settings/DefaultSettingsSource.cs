/*
 * Loads and saves a settings object of type T as a global parameter in the runtime's persistence
 * provider, keyed by the parameter type and name given to the constructor. Loads go through
 * RetryExtensions.RetryAsync with the runtime's query retry count and delay, while saves are a
 * single call.
 */
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Core.Runtime.Settings
{
    public class DefaultSettingsSource<T> : IServerSettingsSource<T> where T : new()
    {
        private readonly string _settingsParameterName;
        private readonly string _settingsParameterType;
        private readonly WorkflowRuntime _runtime;

        public DefaultSettingsSource(WorkflowRuntime runtime, string settingsParameterName, string settingsParameterType)
        {
            _runtime = runtime;
            _settingsParameterName = settingsParameterName;
            _settingsParameterType = settingsParameterType;
        }

        public async Task<T> GetSettingsAsync()
        {
            var settings = await RetryExtensions.RetryAsync(
                    async () => await _runtime.PersistenceProvider.LoadGlobalParameterAsync<T>(_settingsParameterType, _settingsParameterName).ConfigureAwait(false),
                    _runtime.Settings.PersistenceProviderQueryRetries, _runtime.Settings.PersistenceProviderQueryRetryDelay)
                .ConfigureAwait(false);

            // A null load result, meaning nothing stored yet, becomes a fresh new T() with default
            // values; that default is returned but not saved.
            return settings ?? new T();
        }

        public async Task SaveSettingsAsync(T settings)
        {
            // There is no retry here, unlike the load path, so a failed save surfaces to the
            // caller at once.
            await _runtime.PersistenceProvider.SaveGlobalParameterAsync(_settingsParameterType, _settingsParameterName, settings).ConfigureAwait(false);
        }
    }
}
