using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using OpenIddict.Client;
using RenvoVio.Logging;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Runtime.Settings;
using RenvoVio.WorkflowServer.Services.Cors;

using LoggerFactory = RenvoVio.Logging.LoggerFactory;

namespace RenvoVio.WorkflowServer
{
    /// <summary>
    /// The server around one WorkflowRuntime: its settings, the services the admin panel and the
    /// sign-in use, and the HTTP entry points HttpRequestsProcessor routes to. One instance lives
    /// per process; the constructor publishes it as Instance, so build it before the callback
    /// provider, the process log provider and the rest that read Instance.
    /// </summary>
    public partial class WorkflowServerRuntime
    {
        /// <summary>
        /// The file the server reads its settings from, relative to the current directory unless
        /// the initializer was given another path.
        /// </summary>
        public static string ConfigFilePath { get; set; } = "config.json";

        public static WorkflowServerRuntime Instance { get; private set; }

        public ServerSettings ServerSettings { get; }

        public WorkflowRuntime WorkflowRuntime { get; }

        public LoggerFactory LoggerFactory { get; set; }

        public CorsManager CorsManager { get; set; }

        public Callback.CallbackProvider CallbackProvider { get; set; }

        public IMultiServerSettingsSource MultiServerSettingsSource { get; set; }

        public ISingleServerSettingsSource SingleServerSettingsSource { get; set; }

        public SchemeSettings SchemeSettings { get; }

        /// <summary>
        /// Errors of the last compilation of the global code actions, by code action name.
        /// </summary>
        public IDictionary<string, string> CodeActionErrors { get; } = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Registrations of external OpenID Connect providers; the OpenIddict client is set up only
        /// when there is at least one.
        /// </summary>
        public Action<OpenIddictClientBuilder>[] OpenIdConnectProviderRegisterActionsOpenIddict { get; set; } = Array.Empty<Action<OpenIddictClientBuilder>>();

        public WorkflowServerRuntime(ServerSettings serverSettings, WorkflowRuntime workflowRuntime)
        {
            ServerSettings = serverSettings ?? throw new ArgumentNullException(nameof(serverSettings));
            WorkflowRuntime = workflowRuntime ?? throw new ArgumentNullException(nameof(workflowRuntime));
            Instance = this;

            SchemeSettings = new SchemeSettings(serverSettings);
            InitWiring();
            InitLogging();
            InitIdentity();
            SubscribeToRuntimeEvents();
        }

        /// <summary>
        /// Logger and process logger over the server's log tables (WorkflowServerRuntime.Logging.cs).
        /// </summary>
        partial void InitLogging();

        /// <summary>
        /// Directory sync, external logins and the stored OpenIddict and public URL settings
        /// (WorkflowServerRuntime.Identity.cs).
        /// </summary>
        partial void InitIdentity();

        /// <summary>
        /// Inbox, statistics and callback notifications on process changes
        /// (WorkflowServerRuntime.Events.cs).
        /// </summary>
        partial void SubscribeToRuntimeEvents();

        public void LogException(Exception ex)
        {
            if (WorkflowRuntime.Logger != null)
            {
                WorkflowRuntime.Logger.Error(ex, "WorkflowServer exception");
            }
            else
            {
                Console.WriteLine($"WorkflowServer exception {ex.GetType()}: {ex.Message}{Environment.NewLine}{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Moves the listed processes to the current version of their scheme in the background;
        /// a failure of one process is logged and does not stop the others.
        /// </summary>
        public void UpdateSchemeProcesses(List<Guid> processIds, CancellationToken token)
        {
            this.TryRun(async () =>
            {
                foreach (var processId in processIds)
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        await WorkflowRuntime.UpdateSchemeIfObsoleteAsync(processId).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        LogException(ex);
                    }
                }
            });
        }

        /// <summary>
        /// Stops the workflow runtime and starts it again in the background, so the admin panel
        /// gets its answer at once; settings stored in the database are read anew on start.
        /// </summary>
        public void Restart()
        {
            this.TryRun(async () =>
            {
                await WorkflowRuntime.ShutdownAsync(-1).ConfigureAwait(false);
                await WorkflowRuntime.StartAsync(true).ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Rewrites the value of a top-level key in config.json. Values are JSON literals as written
        /// in the file (e.g. "true"); returns false when the file or the key with the old value is
        /// not found.
        /// </summary>
        public static bool ChangeServerSetting(string name, string oldValue, string newValue)
        {
            if (!File.Exists(ConfigFilePath))
            {
                return false;
            }

            var text = File.ReadAllText(ConfigFilePath);
            var key = new Regex("(\"" + Regex.Escape(name) + "\"\\s*:\\s*)([^,}\\r\\n]*?)(?=\\s*[,}\\r\\n])", RegexOptions.IgnoreCase);
            var match = key.Match(text);
            if (match.Success)
            {
                if (!string.Equals(match.Groups[2].Value, oldValue, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                text = text.Substring(0, match.Groups[2].Index) + newValue + text.Substring(match.Groups[2].Index + match.Groups[2].Length);
            }
            else
            {
                // A key left out of the file holds its default (the old value); it is added first.
                var start = text.IndexOf('{');
                if (start < 0)
                {
                    return false;
                }

                var rest = text.Substring(start + 1).Trim();
                text = text.Substring(0, start + 1) + Environment.NewLine + "  \"" + name + "\": " + newValue + (rest.StartsWith("}") ? "" : ",") + text.Substring(start + 1);
            }

            File.WriteAllText(ConfigFilePath, text);
            return true;
        }

        /// <summary>
        /// The public address of the server: AuthorityUrl when set, else Url with "*" replaced by
        /// the host name.
        /// </summary>
        public string GetServerUrl()
        {
            if (!string.IsNullOrWhiteSpace(ServerSettings.AuthorityUrl))
            {
                return ServerSettings.AuthorityUrl.TrimEnd('/');
            }

            return ServerSettings.Url.Replace("://*", "://" + System.Net.Dns.GetHostName()).TrimEnd('/');
        }
    }
}
