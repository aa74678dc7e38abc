/*
 * Keeps settings in a field: reads return the stored reference, null included, with no new T()
 * fallback, and saves replace it. Both methods contain no await, so they finish synchronously.
 */
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Core.Runtime.Settings
{
    public class InMemorySettingsSource<T> : IServerSettingsSource<T> where T : new()
    {
        private T _settings;

        public InMemorySettingsSource(T settings)
        {
            _settings = settings;
        }

        public async Task<T> GetSettingsAsync()
        {
            return _settings;
        }

        public async Task SaveSettingsAsync(T settings)
        {
            _settings = settings;
        }
    }
}
