/*
 * Registers DatabaseSink in a Serilog configuration, wrapped in a PeriodicBatchingSink that
 * collects events and flushes them in batches of at most batchSizeLimit every period.
 */
namespace RenvoVio.Logging.Database
{
    using System;
    using Serilog;
    using Serilog.Configuration;
    using Serilog.Events;
    using Serilog.Sinks.PeriodicBatching;
    using RenvoVio.Workflow.Core.Runtime;

    public static class DatabaseSinkExtensions
    {
        public static LoggerConfiguration Database(
            this LoggerSinkConfiguration loggerSinkConfiguration,
            WorkflowRuntime runtime,
            ILogPersistenceProvider logPersistenceProvider,
            int batchSizeLimit,
            TimeSpan period)
        {
            // The batching options receive the same limit and period, and they decide when batches
            // are emitted.
            var sink = new PeriodicBatchingSink(
                new DatabaseSink(runtime, logPersistenceProvider, batchSizeLimit, period),
                new PeriodicBatchingSinkOptions {BatchSizeLimit = batchSizeLimit, Period = period});

            return loggerSinkConfiguration.Sink(sink);
        }
    }
}
