/*
 * Holds the OpenIddict server's certificate, redirect, admin header and client credential
 * settings. The static methods keep the runtime's ServerSettings.OpenIddictServerSettings in step
 * with a global parameter stored under "OpenIddictServer" / "OpenIddictServerSettings". Each
 * method ends by replacing the in-memory copy.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

// ReSharper disable CheckNamespace
namespace RenvoVio.WorkflowServer.OpenIddict
// ReSharper restore CheckNamespace
{
    public class OpenIddictServerSettings
    {
        public string CertificateFile { get; set; }

        public string CertificatePassword { get; set; }

        public string [] RedirectHosts { get; set; }

        public string[] RedirectUrls { get; set; }

        public Dictionary<string, string> AdminHeaders { get; set; }

        public ClientCredential[] ClientCredentials { get; set; }

        /// <summary>
        /// When the load gives null, the current in-memory settings are kept.
        /// </summary>
        public static async Task SynchronizeAsync(WorkflowServerRuntime wsRuntime)
        {
            var wsSettings = wsRuntime.ServerSettings;
            var settings = await wsRuntime.WorkflowRuntime.PersistenceProvider.LoadGlobalParameterAsync<OpenIddictServerSettings>("OpenIddictServer", "OpenIddictServerSettings").ConfigureAwait(false);
            wsSettings.OpenIddictServerSettings = settings ?? wsRuntime.ServerSettings.OpenIddictServerSettings;
        }

        /// <summary>
        /// Saves first and only then swaps the in-memory copy, so a failed save leaves the running
        /// settings unchanged.
        /// </summary>
        public static async Task UpdateAsync(WorkflowServerRuntime wsRuntime, OpenIddictServerSettings settings)
        {
            await wsRuntime.WorkflowRuntime.PersistenceProvider.SaveGlobalParameterAsync<OpenIddictServerSettings>("OpenIddictServer", "OpenIddictServerSettings", settings).ConfigureAwait(false);
            wsRuntime.ServerSettings.OpenIddictServerSettings = settings;
        }

        /// <summary>
        /// After the delete, the in-memory settings become a new instance whose properties,
        /// including the arrays and dictionary, are all null.
        /// </summary>
        public static async Task DeleteAsync(WorkflowServerRuntime wsRuntime)
        {
            await wsRuntime.WorkflowRuntime.PersistenceProvider.DeleteGlobalParametersAsync("OpenIddictServer", "OpenIddictServerSettings").ConfigureAwait(false);
            wsRuntime.ServerSettings.OpenIddictServerSettings = new();
        }
    }
}
