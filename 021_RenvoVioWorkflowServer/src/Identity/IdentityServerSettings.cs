/*
 * Holds the identity server configuration and keeps it in step with a global parameter stored
 * under "IdentityServer"/"IdentityServerSettings" by the runtime's persistence provider.
 * SynchronizeAsync loads it, UpdateAsync saves and applies it, and DeleteAsync removes it. Each
 * writes its result into ServerSettings, which ConfigureIdentityServer reads. AuthOptions
 * describes one external login provider.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RenvoVio.WorkflowServer.Identity
{
    public class IdentityServerSettings
    {
        public string CertificateFile { get; set; }

        public string CertificatePassword { get; set; }

        public string[] RedirectHosts { get; set; }

        public string[] RedirectUrls { get; set; }

        public string[] RedirectUrlsMobile { get; set; }

        public Dictionary<string, string> AdminHeaders { get; set; }

        public Dictionary<string, string> FrontHeaders { get; set; }

        public AuthOptions FacebookSettings { get; set; }

        public AuthOptions GoogleSettings { get; set; }

        public AuthOptions OktaSettings { get; set; }

        /// <summary>
        /// When true and redirect hosts are given, ConfigureIdentityServer registers
        /// HostRedirectUriValidator.
        /// </summary>
        public bool UseHostRedirectValidator { get; set; }

        public static async Task SynchronizeAsync(WorkflowServerRuntime wsRuntime)
        {
            var runtime = wsRuntime.WorkflowRuntime;
            var ss = wsRuntime.ServerSettings;

            // When nothing is stored, the current in-memory settings are kept rather than cleared.
            var loadedSettings = await runtime.PersistenceProvider.LoadGlobalParameterAsync<IdentityServerSettings>("IdentityServer", "IdentityServerSettings").ConfigureAwait(false);

            ss.IdentityServerSettings = loadedSettings ?? wsRuntime.ServerSettings.IdentityServerSettings;
        }

        public static async Task UpdateAsync(WorkflowServerRuntime wsRuntime, IdentityServerSettings settings)
        {
            // Saving comes first, so a failed save throws before the in-memory settings change.
            await wsRuntime.WorkflowRuntime.PersistenceProvider.
                SaveGlobalParameterAsync("IdentityServer", "IdentityServerSettings", settings).ConfigureAwait(false);
            wsRuntime.ServerSettings.IdentityServerSettings = settings;
        }

        public static async Task DeleteAsync(WorkflowServerRuntime wsRuntime)
        {
            await wsRuntime.WorkflowRuntime.PersistenceProvider.
                DeleteGlobalParametersAsync("IdentityServer", "IdentityServerSettings").ConfigureAwait(false);
            // A fresh empty object replaces the deleted settings, so later reads find null lists
            // and providers rather than a null settings object.
            wsRuntime.ServerSettings.IdentityServerSettings = new IdentityServerSettings();
        }
    }

    public class AuthOptions
    {
        /// <summary>
        /// In the code shown, Issuer is read only for Okta, where it is the OpenID Connect
        /// authority.
        /// </summary>
        public string Issuer { get; set; }
        public string ClientId { get; set; }

        public string ClientSecret { get; set; }
    }
}
