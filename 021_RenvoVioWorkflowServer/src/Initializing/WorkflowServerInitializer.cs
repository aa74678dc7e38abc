using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using RenvoVio.Logging;
using RenvoVio.Workflow.Core.Builder;
using ILogger = RenvoVio.Workflow.Core.Logging.ILogger;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.Workflow.Migrator;
using RenvoVio.Workflow.MongoDB;
using RenvoVio.Workflow.MySQL;
using RenvoVio.Workflow.Oracle;
using RenvoVio.Workflow.Plugins;
using RenvoVio.Workflow.PostgreSQL;
using RenvoVio.Workflow.RealTimeTrackingPlugin;
using RenvoVio.WorkflowServer.License;
using RenvoVio.WorkflowServer.OpenIddict;
using RenvoVio.WorkflowServer.RuleProviders;

namespace RenvoVio.WorkflowServer.Initializing
{
    /// <summary>
    /// Starts the server: reads config.json from the current folder, builds the engine runtime over
    /// the configured database, runs the engine and server migrations, and builds the web host
    /// that serves it. A failure is logged and reported as (false, null), so the program can stop.
    /// </summary>
    public class WorkflowServerInitializer
    {
        public const string DefaultLicenseFileName = "license.key";

        private readonly bool _onStartLog;
        private readonly bool _alwaysUseInsecureStorage;

        private ILogger _logger;

        /// <param name="onStartLog">Logs the start summary (LogAfterStart) as soon as the host has started.</param>
        /// <param name="alwaysUseInsecureStorage">Keeps the data protection keys (sign-in cookies) unencrypted in
        /// a folder next to config.json: a service account has no user profile to keep them in.</param>
        /// <param name="reserved">Set by no caller; it has no effect.</param>
        public WorkflowServerInitializer(bool onStartLog, bool alwaysUseInsecureStorage, bool reserved = false)
        {
            _onStartLog = onStartLog;
            _alwaysUseInsecureStorage = alwaysUseInsecureStorage;
        }

        /// <summary>
        /// Set by BuildWebHost once the engine runtime is up.
        /// </summary>
        public WorkflowServerRuntime WorkflowServer { get; private set; }

        /// <param name="workflowServer">Runs on the new server runtime before the engine compiles its code actions
        /// and starts, e.g. to register assemblies for code actions.</param>
        /// <param name="configureWebHost">Runs on the web host builder before the request pipeline is added.</param>
        public (bool, IWebHost) BuildWebHost(Action<WorkflowServerRuntime> workflowServer, Action<IWebHostBuilder> configureWebHost = null)
        {
            try
            {
                var settings = ReadSettings();
                _logger = new InitialLoggerFactory(settings.DefaultLoggerConfig).Create();

                LoadLicense(settings);

                var runtime = CreateWorkflowRuntime(settings);

                if (!WaitForDatabase(runtime, settings.DatabaseStartupRetry))
                    throw new InvalidOperationException($"WorkflowServer could not connect to the database ({settings.Provider}). Check the ConnectionString in {WorkflowServerRuntime.ConfigFilePath}.");

                RunMigrations(runtime);

                WorkflowServer = new WorkflowServerRuntime(settings, runtime);
                ConfigureWorkflowRuntime(WorkflowServer);
                workflowServer?.Invoke(WorkflowServer);

                var host = CreateWebHost(WorkflowServer, configureWebHost);

                new OpenIddictClientSeeder().SeedClientsCredentialsAsync(settings, host.Services).GetAwaiter().GetResult();

                // The tracking plugin takes its notifier from the host's services, so it is added once
                // the host is built, before the runtime starts.
                runtime.WithPlugin(new RealTimeTrackingPlugin(host.Services));

                // The plugin settings saved in the admin panel replace the plugins' defaults.
                foreach (var plugin in runtime.PersistenceProvider.LoadGlobalParametersAsync<Model.Plugin>("Plugin").GetAwaiter().GetResult())
                    WorkflowServer.UpdatePluginSettings(plugin);

                if (!settings.NoStartWorkflow)
                {
                    // A code action that does not compile is shown in the admin panel (CodeActionErrors)
                    // rather than stopping the server, as on a restart.
                    runtime.StartAsync(true).GetAwaiter().GetResult();
                }

                if (_onStartLog)
                {
                    host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStarted.Register(LogAfterStart);
                }

                return (true, host);
            }
            catch (Exception ex)
            {
                if (_logger != null)
                    _logger.Error(ex, "WorkflowServer initialization failed.");
                Console.WriteLine($"WorkflowServer initialization failed: {ex}");
                return (false, null);
            }
        }

        /// <summary>
        /// Logs where the server listens, its database and its licence.
        /// </summary>
        public void LogAfterStart()
        {
            var server = WorkflowServer;
            if (server == null)
                return;

            var logger = server.WorkflowRuntime.Logger ?? _logger;
            var license = Licensing.GetLicense();
            logger?.Info("WorkflowServer started on {Url}. Provider: {Provider}. License: {LicenseRef} ({LicenseType}). Workflow runtime running: {IsRunning}.",
                server.ServerSettings.Url, server.WorkflowRuntime.PersistenceProvider.Id, license?.Ref, license?.LicenseType,
                server.WorkflowRuntime.IsRunning);
        }

        private static ServerSettings ReadSettings()
        {
            var path = WorkflowServerRuntime.ConfigFilePath;
            if (!File.Exists(path))
                throw new FileNotFoundException($"The configuration file {path} is not found in {Directory.GetCurrentDirectory()}.", path);

            var settings = JsonConvert.DeserializeObject<ServerSettings>(File.ReadAllText(path))
                           ?? throw new InvalidDataException($"{path} is empty.");

            // Every request reads its admin headers, so the section may not be missing.
            settings.OpenIddictServerSettings ??= new OpenIddictServerSettings();
            return settings;
        }

        /// <summary>
        /// A licence file replaces the trial licence; a key that does not verify is logged and the
        /// server runs as a trial.
        /// </summary>
        private void LoadLicense(ServerSettings settings)
        {
            var path = string.IsNullOrWhiteSpace(settings.LicensePath) ? DefaultLicenseFileName : settings.LicensePath;
            if (!File.Exists(path))
                return;

            try
            {
                Licensing.RegisterLicense(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "The license in {LicensePath} is not accepted; the server runs as a trial.", path);
            }
        }

        /// <summary>
        /// The runtime over the configured database, with the initial logger until the server
        /// runtime sets up its own.
        /// </summary>
        private WorkflowRuntime CreateWorkflowRuntime(ServerSettings settings)
        {
            var runtime = new WorkflowRuntime(GetRuntimeId(settings))
                .WithPersistenceProvider(CreatePersistenceProvider(settings));

            runtime.Logger = _logger;
            return runtime;
        }

        /// <summary>
        /// What the engine runtime takes from the server: schemes generated through the callback
        /// servers, their rules, actions and parameters, the user and role rules, the plugins the
        /// admin panel manages, and the server's stored single/multi-server settings.
        /// </summary>
        private static void ConfigureWorkflowRuntime(WorkflowServerRuntime server)
        {
            var settings = server.ServerSettings;
            var runtime = server.WorkflowRuntime;
            var provider = (IWorkflowProvider)runtime.PersistenceProvider;
            var callbackProvider = server.CallbackProvider;

            runtime.WithBuilder(new WorkflowBuilder<XElement>(callbackProvider, new XmlWorkflowParser(), provider).WithDefaultCache())
                .WithRuleProvider(callbackProvider)
                .WithActionProvider(callbackProvider)
                .WithExternalParametersProvider(callbackProvider)
                .WithRuleProvider(new IdentityRuleProvider())
                .WithPlugin(new Plugins.BasicPlugin())
                .WithPlugin(new LoopPlugin())
                .WithPlugin(new FilePlugin())
                .WithPlugin(new Plugins.BpmnPlugin());

            if (settings.IsMultiServer)
                runtime.AsMultiServer(server.MultiServerSettingsSource);
            else
                runtime.AsSingleServer(server.SingleServerSettingsSource);

            if (settings.DisableTimeManager)
                runtime.WithTimerManager(new StoreOnlyTimerManager(runtime.TimerManager));
        }

        /// <summary>
        /// The provider named by Provider: an engine provider id (PersistenceProviderId) or the
        /// database's own name, in any case.
        /// </summary>
        private static IPersistenceProvider CreatePersistenceProvider(ServerSettings settings)
        {
            var providerName = settings.Provider?.Trim().ToLowerInvariant();

            if (providerName is "mongo" or "mongodb")
            {
                // A MongoDB connection may be given as DbUrl and Database.
                return new MongoDBProvider(new PersistenceProviderOptions(settings.ConnectionString ?? settings.DbUrl)
                {
                    SchemaName = settings.SchemaName ?? settings.Database,
                    GlobalCommandTimeout = settings.GlobalCommandTimeout
                });
            }

            var options = new PersistenceProviderOptions(settings.ConnectionString)
            {
                SchemaName = settings.SchemaName,
                GlobalCommandTimeout = settings.GlobalCommandTimeout
            };

            return providerName switch
            {
                "postgres" or "postgresql" or "pgsql" => new PostgreSQLProvider(options),
                "mssql" or "sqlserver" or "sql server" => new MSSQLProvider(options),
                "mysql" or "mariadb" => new MySQLProvider(options),
                "oracle" => new OracleProvider(options),
                _ => throw new NotSupportedException($"The provider '{settings.Provider}' is not supported. Use Postgres, Mssql, Mysql, Oracle or Mongo.")
            };
        }

        /// <summary>
        /// RuntimeId, else the id kept in RuntimeIdFile (written on the first start), else a new id.
        /// </summary>
        private static Guid GetRuntimeId(ServerSettings settings)
        {
            if (!string.IsNullOrWhiteSpace(settings.RuntimeId))
                return Guid.Parse(settings.RuntimeId);

            if (string.IsNullOrWhiteSpace(settings.RuntimeIdFile))
                return Guid.NewGuid();

            if (File.Exists(settings.RuntimeIdFile) && Guid.TryParse(File.ReadAllText(settings.RuntimeIdFile).Trim(), out var id))
                return id;

            id = Guid.NewGuid();
            File.WriteAllText(settings.RuntimeIdFile, id.ToString());
            return id;
        }

        /// <summary>
        /// Checks the connection, and with retries enabled tries again RetryDelay ms later, Retries
        /// times at most (a database started with the server may not accept connections yet).
        /// </summary>
        private bool WaitForDatabase(WorkflowRuntime runtime, DatabaseStartupRetrySettings retry)
        {
            retry ??= new DatabaseStartupRetrySettings();
            var attempts = retry.Enabled ? Math.Max(retry.Retries, 0) + 1 : 1;

            for (var attempt = 1; attempt <= attempts; attempt++)
            {
                if (DatabaseOperations.CheckDatabaseConnectionAsync(runtime).GetAwaiter().GetResult())
                    return true;

                if (attempt < attempts)
                {
                    _logger.Info("The database is not reachable; retry {Attempt} of {Retries} in {RetryDelay} ms.", attempt, attempts - 1, retry.RetryDelay);
                    Thread.Sleep(retry.RetryDelay);
                }
            }

            return false;
        }

        /// <summary>
        /// The engine's tables, then the server's tables of the same database. MongoDB needs no
        /// migrations; Oracle has no server migrations assembly.
        /// </summary>
        private static void RunMigrations(WorkflowRuntime runtime)
        {
            Assembly serverMigrations;
            switch (runtime.PersistenceProvider)
            {
                case MongoDBProvider:
                    return;
                case PostgreSQLProvider:
                    serverMigrations = typeof(global::WorkflowServer.Migrator.PostgreSQL.Migrations.Migration2000010WorkflowServer).Assembly;
                    break;
                case MySQLProvider:
                    serverMigrations = typeof(global::WorkflowServer.Migrator.MySQL.Migrations.Migration2000010WorkflowServerStats).Assembly;
                    break;
                case MSSQLProvider:
                    serverMigrations = typeof(global::WorkflowServer.Migrator.MSSQL.Migrations.Migration2000010WorkflowServer).Assembly;
                    break;
                default:
                    serverMigrations = null;
                    break;
            }

            runtime.RunMigrations();
            if (serverMigrations != null)
                runtime.RunCustomMigration(serverMigrations);
        }

        private IWebHost CreateWebHost(WorkflowServerRuntime server, Action<IWebHostBuilder> configureWebHost)
        {
            var settings = server.ServerSettings;
            var info = ServerSettings.GetUrlInfo(settings.Url);

            var builder = new WebHostBuilder()
                .ConfigureLogging(settings.ExternalEventLoggerConfig)
                .RegisterWorkflowServerRuntime(server)
                .ConfigureCorsServices(server)
                .ConfigureCompression(server)
                .ConfigureSignalR(server)
                .ConfigureOpenIddictServerServices(server)
                .ConfigureOpenIddictKeys(server)
                .ConfigureWorkflowApi(server)
                .UseKestrel(StartupServerExtensions.GetKestrelOptionsForHttps(settings, info))
                .UseContentRoot(Directory.GetCurrentDirectory());

            if (!info.IsHttps)
            {
                builder.UseUrls(info.ToUrl());
            }

            if (_alwaysUseInsecureStorage)
            {
                var keysFolder = new DirectoryInfo(Path.Combine(Directory.GetCurrentDirectory(), "DataProtection-Keys"));
                builder.ConfigureServices(services => services.AddDataProtection().PersistKeysToFileSystem(keysFolder));
            }

            builder.ConfigureHostedServices();
            configureWebHost?.Invoke(builder);
            builder.SubscribeProcessing(server);

            return builder.Build();
        }
    }
}
