/*
 * Keeps the server's CORS settings and turns them into ASP.NET Core policies. CorsManager loads
 * the stored global parameter when it is constructed, falls back to the supplied defaults, and
 * writes each change back through the persistence provider. CorsPolicyProvider reads the manager's
 * current Settings on every request, so updates take effect without a restart.
 */
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Http;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.WorkflowServer.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace RenvoVio.WorkflowServer.Services.Cors
{
    public class CorsManager
    {
        public static string SettingsName { get; set; } = "WFSCors";
        public static string SettingsType { get; } = "CorsSettings";

        private readonly IPersistenceProvider _persistenceProvider;
        private readonly CorsSettings _defaultSettings;

        public CorsSettings Settings { get; private set; }

        public CorsManager(IPersistenceProvider persistenceProvider, CorsSettings defaultSettings)
        {
            _persistenceProvider = persistenceProvider;
            _defaultSettings = defaultSettings;

            // Blocks on the async load, and uses the defaults when nothing is stored.
            Settings = _persistenceProvider.LoadGlobalParameterAsync<CorsSettings>(SettingsType, SettingsName).Result
                       ?? defaultSettings;
        }

        public CorsManager(IPersistenceProvider persistenceProvider, CorsSettings defaultSettings, string settingsName) : this(persistenceProvider, defaultSettings)
        {
            // SettingsName is static, so this name also applies to later instances and to
            // GetParamsAsync.
            SettingsName = settingsName;
            Settings = _persistenceProvider.LoadGlobalParameterAsync<CorsSettings>(SettingsType, SettingsName).Result
                       ?? defaultSettings;
        }

        public void UpdateAllowedOrigins(IEnumerable<string> origins)
        {
            if (Settings == null)
            {
                Settings = new CorsSettings();
            }
            else if (ReferenceEquals(Settings, _defaultSettings))
            {
                Settings = JsonSerializer.Deserialize<CorsSettings>(JsonSerializer.Serialize(Settings)) ?? new CorsSettings();
            }

            Settings.AllowedOrigins = new List<string>(origins);
            _persistenceProvider.SaveGlobalParameterAsync(SettingsType, SettingsName, Settings).Wait();
        }

        public void Update(CorsSettings settings)
        {
            if (Settings == null)
            {
                Settings = new CorsSettings();
            }

            Settings = settings;
            _persistenceProvider.SaveGlobalParameterAsync(SettingsType, SettingsName, Settings).Wait();
        }

        public void Reset()
        {
            // Deletes every stored parameter of this settings type, not only the current name, and
            // then goes back to the default instance.
            _persistenceProvider.DeleteGlobalParametersAsync(SettingsType).Wait();
            Settings = _defaultSettings;
        }

        public static async Task<CorsSettings> GetParamsAsync(WorkflowServerRuntime wsRuntime)
        {
            // Reads the stored settings under the static name and, when none are stored, falls
            // back to the server's default CORS settings.
            return await wsRuntime
                       .WorkflowRuntime
                       .PersistenceProvider
                       .LoadGlobalParameterAsync<CorsSettings>(SettingsType, SettingsName)
                       .ConfigureAwait(false)
                   ?? wsRuntime.ServerSettings.DefaultCorsSettings;
        }
    }

    public class CorsPolicyProvider : ICorsPolicyProvider
    {
        private readonly CorsManager _corsManager;

        public CorsPolicyProvider(CorsManager corsManager) => _corsManager = corsManager;

        public Task<CorsPolicy> GetPolicyAsync(HttpContext context, string policyName)
        {
            var builder = new CorsPolicyBuilder(Array.Empty<string>());
            var allowAnyOrigin = false;

            var settings = _corsManager.Settings;
            if (settings is not null)
            {
                // A single "*" entry, even with surrounding whitespace, allows any origin, and the
                // explicit list is then ignored.
                if (settings.AllowedOrigins.Any(x => x?.Trim() == "*"))
                {
                    builder.AllowAnyOrigin();
                    allowAnyOrigin = true;
                }
                else
                {
                    foreach (var item in settings.AllowedOrigins)
                    {
                        builder = builder.WithOrigins(item);
                    }
                }
            }

            builder = builder.AllowAnyMethod().AllowAnyHeader();
            // Credentials are allowed only with an explicit origin list, because CorsPolicyBuilder
            // refuses to build a policy that combines any origin with credentials.
            if (!allowAnyOrigin)
            {
                builder = builder.AllowCredentials();
            }

            // Exposing Content-Disposition lets browser scripts read the file name of downloaded
            // responses.
            var policy = builder.WithExposedHeaders("Content-Disposition").Build();
            return Task.FromResult(policy);
        }
    }
}
