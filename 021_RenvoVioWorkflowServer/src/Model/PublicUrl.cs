/*
 * Keeps the server's authority and frontend URLs in step with overrides stored as global
 * parameters under "Frontend". SynchronizeAsync records the configured ServerSettings values as
 * defaults, then replaces the settings with stored overrides when they exist. UpdateAsync saves a
 * new value as an override, or deletes the override and restores the default when the new value is
 * blank or equals the default. Defaults stay null until SynchronizeAsync runs, so it has to come
 * first.
 */
using System.Threading.Tasks;

namespace RenvoVio.WorkflowServer.Model
{
    public class PublicUrl
    {
        private static string? _authorityUrlDefault;
        private static string? _frontendUrlDefault;

        /// <summary>
        /// These flags let each default be set only once per process; later assignments are
        /// silently ignored.
        /// </summary>
        private static bool _authorityUrlWasSet = false;
        private static bool _frontendUrlWasSet = false;

        private static string? AuthorityUrlDefault
        {
            get => _authorityUrlDefault;
            set
            {
                if(_authorityUrlWasSet)
                {
                    return;
                }

                _authorityUrlDefault = value;
                _authorityUrlWasSet = true;
            }
        }

        private static string? FrontendUrlDefault
        {
            get => _frontendUrlDefault;
            set
            {
                if (_frontendUrlWasSet)
                {
                    return;
                }

                _frontendUrlDefault = value;
                _frontendUrlWasSet = true;
            }
        }

        /// <summary>
        /// Instances only carry requested values into UpdateAsync; the live values are kept in
        /// ServerSettings.
        /// </summary>
        public string AuthorityUrl { get; set; } = null!;
        public string FrontendUrl { get; set; } = null!;

        public static async Task SynchronizeAsync(WorkflowServerRuntime wsRuntime)
        {
            // On a second call this assignment is ignored, so a settings value already replaced by
            // an override is not captured as the default.
            AuthorityUrlDefault = wsRuntime.ServerSettings.AuthorityUrl;
            wsRuntime.ServerSettings.AuthorityUrl = await wsRuntime.WorkflowRuntime.PersistenceProvider.LoadGlobalParameterAsync<string>("Frontend", "AuthorityUrl").ConfigureAwait(false)
                ?? AuthorityUrlDefault;
            
            FrontendUrlDefault = wsRuntime.ServerSettings.FrontendUrl;
            wsRuntime.ServerSettings.FrontendUrl = await wsRuntime.WorkflowRuntime.PersistenceProvider.LoadGlobalParameterAsync<string>("Frontend", "FrontendUrl").ConfigureAwait(false)
                ?? FrontendUrlDefault;
        }

        public static async Task UpdateAsync(WorkflowServerRuntime wsRuntime, PublicUrl settings)
        {
            var provider = wsRuntime.WorkflowRuntime.PersistenceProvider;
            var serverSettings = wsRuntime.ServerSettings;

            if (string.IsNullOrWhiteSpace(settings.AuthorityUrl) || AuthorityUrlDefault == settings.AuthorityUrl)
            {
                await provider.DeleteGlobalParametersAsync("Frontend", "AuthorityUrl").ConfigureAwait(false);
                serverSettings.AuthorityUrl = AuthorityUrlDefault!;
            }
            else if (serverSettings.AuthorityUrl != settings.AuthorityUrl)
            {
                await provider.SaveGlobalParameterAsync("Frontend", "AuthorityUrl", settings.AuthorityUrl).ConfigureAwait(false);
                serverSettings.AuthorityUrl = settings.AuthorityUrl;
            }

            if (string.IsNullOrWhiteSpace(settings.FrontendUrl) || FrontendUrlDefault == settings.FrontendUrl)
            {
                await provider.DeleteGlobalParametersAsync("Frontend", "FrontendUrl").ConfigureAwait(false);
                serverSettings.FrontendUrl = FrontendUrlDefault!;
            }
            else if (serverSettings.FrontendUrl != settings.FrontendUrl)
            {
                await provider.SaveGlobalParameterAsync("Frontend", "FrontendUrl", settings.FrontendUrl).ConfigureAwait(false);
                serverSettings.FrontendUrl = settings.FrontendUrl;
            }
        }
    }
}
