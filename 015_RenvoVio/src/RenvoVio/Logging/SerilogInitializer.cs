/*
 * Turns a LoggerConfig into a Serilog LoggerConfiguration and wraps the result in the workflow
 * Logger. The root minimum level is Debug, and each enabled target is added as a sub-logger with
 * its own AddFilters filter, so one target's level map never affects another. The overload taking
 * a runtime adds the database sink on top of the base configuration. CreateDatabaseLogger builds a
 * logger with that sink alone. Serilog's SelfLog is pointed at the console or debug output
 * depending on which of those targets are on.
 */
using Microsoft.AspNetCore.Hosting;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Events;
using Serilog.Formatting.Compact;
using System;
using System.Diagnostics;
using System.Linq;
using RenvoVio.Workflow.Core.Logging;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;
using Serilog;
using RenvoVio.Logging.Database;
using ILogger = RenvoVio.Workflow.Core.Logging.ILogger;

namespace RenvoVio.Logging
{
    public static class SerilogInitializer
    {
        /// <summary>
        /// Name registered in the Application log when missing, and the name EventLogChecker
        /// probes.
        /// </summary>
        public const string EventSourceName = "RenvoVio.WorkflowServer";

        public static ILogger Create(LoggerConfig config)
        {
            return new Logger(GetLoggerConfiguration(config).CreateLogger());
        }
        public static ILogger Create(LoggerConfig config, WorkflowRuntime runtime, ILogPersistenceProvider logPersistenceProvider)
        {
            return new Logger(GetLoggerConfiguration(config, runtime, logPersistenceProvider).CreateLogger());
        }

        internal static Serilog.Core.Logger CreateDatabaseLogger(LoggerConfig config, WorkflowRuntime runtime, ILogPersistenceProvider logPersistenceProvider)
        {
            // No filter and no IsEnabled check are applied, so every event at the default minimum
            // level reaches the sink. Batch size and the period in milliseconds come from
            // DatabaseTarget.Properties, for example 100 and 2000 by default.
            return new LoggerConfiguration()
                .WriteTo.Database(
                    runtime,
                    logPersistenceProvider,
                    config.DatabaseTarget.Properties.BatchSizeLimit,
                    TimeSpan.FromMilliseconds(config.DatabaseTarget.Properties.Period)
                )
                .CreateLogger();
        }

        private static LoggerConfiguration GetLoggerConfiguration(LoggerConfig config, WorkflowRuntime runtime, ILogPersistenceProvider logPersistenceProvider)
        {
            var loggerConfiguration = GetLoggerConfiguration(config);

            // The database sink is added only when enabled, and it is filtered like every other
            // target.
            if (config.DatabaseTarget.IsEnabled)
            {
                loggerConfiguration.WriteTo.Logger(cfg =>
                {
                    cfg.WriteTo.Database(
                        runtime,
                        logPersistenceProvider,
                        config.DatabaseTarget.Properties.BatchSizeLimit,
                        TimeSpan.FromMilliseconds(config.DatabaseTarget.Properties.Period)
                    );

                    AddFilters(cfg, config.DatabaseTarget);
                });
            }

            return loggerConfiguration;
        }

        public static LoggerConfiguration GetLoggerConfiguration(LoggerConfig config)
        {
            // Debug is the lowest level that reaches any sub-logger, so Verbose events are dropped
            // even if a target's map enables them.
            var loggerConfiguration = new LoggerConfiguration()
              .MinimumLevel.Debug();

            if (config.ConsoleTarget.IsEnabled)
            {
                loggerConfiguration.WriteTo.Logger(cfg =>
                {
                    cfg.WriteTo.Console(
                        new RenderedCompactJsonFormatter()
                    );

                    AddFilters(cfg, config.ConsoleTarget);
                });
            }

            if (config.DebugTarget.IsEnabled)
            {
                loggerConfiguration.WriteTo.Logger(cfg =>
                {
                    cfg.WriteTo.Debug();

                    AddFilters(cfg, config.DebugTarget);
                });
            }

            // SelfLog reports Serilog's own internal errors. With both console and debug on, it
            // writes to the console only. When neither is on, it is left as earlier code set it.
            if (config.ConsoleTarget.IsEnabled && config.DebugTarget.IsEnabled)
            {
                SelfLog.Enable(message => Console.WriteLine(message));
            }
            else
            {
                if (config.ConsoleTarget.IsEnabled)
                {
                    SelfLog.Enable(Console.WriteLine);
                }
                else
                {
                    if (config.DebugTarget.IsEnabled)
                    {
                        SelfLog.Enable(message => Debug.WriteLine(message));
                    }
                }
            }

            if (config.FileTarget.IsEnabled)
            {
                loggerConfiguration.WriteTo.Logger(cfg =>
                {
                    // shared is false, so only this process may write the file. When the file
                    // reaches MaxFileSize a new one is started, and a null MaxFileSize means no
                    // size limit. CompactJsonFormatter writes one JSON event per line, which
                    // FileDownloader reads with LogEventReader.
                    cfg.WriteTo.File(
                        formatter: new CompactJsonFormatter(),
                        path: config.FileTarget.Properties.FileName,
                        fileSizeLimitBytes: config.FileTarget.Properties.MaxFileSize,
                        rollOnFileSizeLimit: true,
                        shared: false,
                        rollingInterval: config.FileTarget.Properties.RollingInterval,
                        retainedFileCountLimit: config.FileTarget.Properties.RetainedFileCountLimit
                    );

                    AddFilters(cfg, config.FileTarget);
                });
            }

            // An enabled event log target is skipped without notice wherever EventLogChecker
            // returns false. A missing source is registered under the Application log before the
            // sink is added.
            if (config.EventLogTarget.IsEnabled && EventLogChecker.CanUseEventLog)
            {
                if (!EventLog.SourceExists(EventSourceName))
                {
                    EventLog.CreateEventSource(EventSourceName, "Application");

                }

                // "." means the local machine. The log name is looked up because an existing
                // source may belong to a log other than Application.
                string log = EventLog.LogNameFromSourceName(EventSourceName, ".");
                loggerConfiguration.WriteTo.Logger(cfg =>
                {
                    cfg.WriteTo.EventLog(
                        source: "RenvoVio.WorkflowServer",
                        logName: log,
                        formatter: new CompactJsonFormatter()
                    );

                    AddFilters(cfg, config.EventLogTarget);
                });
            }

            return loggerConfiguration;
        }

        private static void AddFilters(LoggerConfiguration cfg, LogTargetSettings logTarget)
        {
            // The lambda reads logTarget.Events when each event arrives. An event passes only if
            // its level is a key whose value is true.
            cfg.Filter.ByIncludingOnly(x => logTarget.Events.Any(kvp => kvp.Key == x.Level && kvp.Value));
        }
    }
}
