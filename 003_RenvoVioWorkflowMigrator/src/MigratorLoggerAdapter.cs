/*
 * Passes logging calls from the migration runner to the workflow runtime's logger, folding six log
 * levels into three: Trace and Debug become Debug, Information and Warning become Info, Error and
 * Critical become Error. Every level is reported as enabled and scopes are not supported, so which
 * messages appear depends on the minimum level set in Migrator and on the runtime logger.
 */
using System;
using Microsoft.Extensions.Logging;

namespace RenvoVio.Workflow.Migrator
{
    class MigratorLoggerAdapter : ILogger
    {
        private readonly Core.Logging.ILogger _runtimeLogger;

        public MigratorLoggerAdapter(Core.Logging.ILogger runtimeLogger)
        {
            _runtimeLogger = runtimeLogger;
        }

        public IDisposable? BeginScope<TState>(TState state)
        {
            // Returning null means a using block around BeginScope adds no scope data to messages.
            return null;
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            return true;
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string>? formatter)
        {
            // With no formatter no message text can be built, so the entry is dropped.
            if (formatter == null)
                return;

            var message = formatter(state, exception);

            // LogLevel.None and any undefined value match no case, so nothing is written for them.
            switch (logLevel)
            {
                case LogLevel.Trace:
                case LogLevel.Debug:
                    if (exception != null)
                        _runtimeLogger.Debug(exception, message);
                    else
                        _runtimeLogger.Debug(message);
                    break;
                case LogLevel.Information:
                case LogLevel.Warning:
                    if (exception != null)
                        _runtimeLogger.Info(exception, message);
                    else
                        _runtimeLogger.Info(message);
                    break;
                case LogLevel.Error:
                case LogLevel.Critical:
                    if (exception != null)
                        _runtimeLogger.Error(exception, message);
                    else
                        _runtimeLogger.Error(message);
                    break;
            }
        }
    }
}
