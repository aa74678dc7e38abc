/*
 * Gives the migration runner's logging system a new MigratorLoggerAdapter for each category it
 * asks for, all of them writing to the one runtime logger supplied at construction.
 */
using System;
using Microsoft.Extensions.Logging;
using RenvoVio.Workflow.Core.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace RenvoVio.Workflow.Migrator
{
    class MigratorLoggerProvider : ILoggerProvider
    {
        private readonly Core.Logging.ILogger _runtimeLogger;

        public MigratorLoggerProvider(Core.Logging.ILogger runtimeLogger)
        {
            // Rejected here so that no adapter is ever created around a null logger.
            _runtimeLogger = runtimeLogger ?? throw new ArgumentNullException(nameof(runtimeLogger));
        }

        public ILogger CreateLogger(string categoryName)
        {
            return new MigratorLoggerAdapter(_runtimeLogger);
        }

        public void Dispose()
        {
            ((IDisposable)_runtimeLogger).Dispose();
        }
    }
}
