/*
 * Holds the current LoggerConfig. It is loaded from the persistence provider under
 * GlobalParameterName and the static LoggerName, and falls back to ThisOrDefault of a default
 * config when nothing is stored. Each setter changes Config in place, then saves the whole config
 * synchronously by blocking on the async call. Loggers made afterwards by Create or
 * CreateProcessLogger see the change; loggers built earlier keep the configuration they were built
 * with.
 */
using System;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Logging;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using Serilog;
using Serilog.Events;
using RenvoVio.Logging.Database;
using ILogger = RenvoVio.Workflow.Core.Logging.ILogger;

namespace RenvoVio.Logging
{
    public class LoggerFactory
    {
        private readonly IPersistenceProvider _persistenceProvider;

        /// <summary>
        /// Overwrites the static LoggerName, which every instance and GetParamsAsync share, then
        /// loads again under that name. The chained constructor has already loaded under the
        /// previous name; this result replaces it.
        /// </summary>
        public LoggerFactory(IPersistenceProvider persistenceProvider, string loggerName, DefaultLoggerConfig defaultConfig = null) : this(persistenceProvider, defaultConfig)
        {
            LoggerName = loggerName;
            Config = _persistenceProvider.LoadGlobalParameterAsync<LoggerConfig>(LoggerConfig.GlobalParameterName, LoggerName).Result ?? LoggerConfig.ThisOrDefault(defaultConfig);
        }

        public LoggerFactory(IPersistenceProvider persistenceProvider, DefaultLoggerConfig defaultConfig = null)
        {
            _persistenceProvider = persistenceProvider;
            Config = _persistenceProvider.LoadGlobalParameterAsync<LoggerConfig>(LoggerConfig.GlobalParameterName, LoggerName).Result ?? LoggerConfig.ThisOrDefault(defaultConfig);
        }

        public LoggerFactory SetTargetEnabled(string target, bool value)
        {
            // Config changes before the save, so if SaveGlobalParameterAsync throws, the in-memory
            // change stays.
            GetTarget(target).IsEnabled = value;
            _persistenceProvider.SaveGlobalParameterAsync(LoggerConfig.GlobalParameterName, LoggerName, Config).Wait();
            return this;
        }

        public LoggerFactory SetLogLevelEnabled(string target, LogEventLevel level, bool value)
        {
            // Any level can be set, including one the params constructor never adds, such as
            // Warning; once set true, that level passes the target's filter.
            GetTarget(target).Events[level] = value;
            _persistenceProvider.SaveGlobalParameterAsync(LoggerConfig.GlobalParameterName, LoggerName, Config).Wait();
            return this;
        }

        public LoggerFactory SetFileTargetSettings(string fileName, long? maxFileSize, RollingInterval rollingInterval, int? retainedFileCountLimit)
        {
            Config.FileTarget.Properties.FileName = fileName;
            Config.FileTarget.Properties.MaxFileSize = maxFileSize;
            Config.FileTarget.Properties.RollingInterval = rollingInterval;
            Config.FileTarget.Properties.RetainedFileCountLimit = retainedFileCountLimit;
            _persistenceProvider.SaveGlobalParameterAsync(LoggerConfig.GlobalParameterName, LoggerName, Config).Wait();
            return this;
        }

        public LoggerFactory SetDatabaseTargetSettings(int batchSizeLimit, int period)
        {
            Config.DatabaseTarget.Properties.BatchSizeLimit = batchSizeLimit;
            Config.DatabaseTarget.Properties.Period = period;
            _persistenceProvider.SaveGlobalParameterAsync(LoggerConfig.GlobalParameterName, LoggerName, Config).Wait();
            return this;
        }

        public LoggerFactory Update(LoggerConfig settings)
        {
            // Takes settings as the new Config, without copying it, and persists it.
            Config = settings;
            _persistenceProvider.SaveGlobalParameterAsync(LoggerConfig.GlobalParameterName, LoggerName, Config).Wait();
            return this;
        }

        public LoggerFactory Reset()
        {
            // Deletes by parameter name alone, without LoggerName. Config then becomes
            // ThisOrDefault(null), not the default config given to the constructor.
            _persistenceProvider.DeleteGlobalParametersAsync(LoggerConfig.GlobalParameterName).Wait();
            Config = LoggerConfig.ThisOrDefault(null);
            return this;
        }

        public LoggerConfig Config { get; private set; }

        public ILogger Create(WorkflowRuntime runtime, ILogPersistenceProvider logPersistenceProvider)
        {
            return SerilogInitializer.Create(Config, runtime, logPersistenceProvider);
        }

        public IProcessLogProvider CreateProcessLogger<T,TU>(WorkflowRuntime runtime) where T: IProcessLogProvider where TU: ILogPersistenceProvider
        {
            // Both types are built by reflection. TU needs a public constructor taking the
            // runtime, and T one taking the runtime and the Serilog logger; otherwise Activator
            // throws. The database logger passed to T has no level filter and ignores
            // DatabaseTarget.IsEnabled.
            var dbLoggerPersistenceProvider = (TU)Activator.CreateInstance(typeof(TU), new object[] { runtime });
            var dbLogger = SerilogInitializer.CreateDatabaseLogger(Config, runtime, dbLoggerPersistenceProvider);
            return (IProcessLogProvider)Activator.CreateInstance(typeof(T), new object[] { runtime, dbLogger });
        }

        private LogTargetSettings GetTarget(string target)
        {
            // Only the first character is upper-cased, so "fileTarget" and "FileTarget" both match
            // but "filetarget" does not. An empty string throws on target[0].
            switch (target[0].ToString().ToUpper() + target.Substring(1))
            {
                case "ConsoleTarget":
                    return Config.ConsoleTarget;
                case "DebugTarget":
                    return Config.DebugTarget;
                case "FileTarget":
                    return Config.FileTarget;
                case "EventLogTarget":
                    return Config.EventLogTarget;
                case "DatabaseTarget":
                    return Config.DatabaseTarget;
                default:
                    throw new Exception("unknown target: " + target);
            }
        }

        /// <summary>
        /// Static counterpart of the constructor's load, using whatever LoggerName currently holds.
        /// </summary>
        public static async Task<LoggerConfig> GetParamsAsync(IPersistenceProvider provider, DefaultLoggerConfig defaultConfig = null)
        {
            return await provider.LoadGlobalParameterAsync<LoggerConfig>(LoggerConfig.GlobalParameterName, LoggerName).ConfigureAwait(false) ?? LoggerConfig.ThisOrDefault(defaultConfig);
        }
        
        /// <summary>
        /// Shared by all instances; the constructor that takes a loggerName overwrites it.
        /// </summary>
        public static string LoggerName { get; set; } = "WFS";
    }
}
