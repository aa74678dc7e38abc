/*
 * Batched Serilog sink that hands each batch of log events to an ILogPersistenceProvider in one
 * awaited call. The periodic batching infrastructure calls EmitBatchAsync with the events it has
 * collected. Save failures are written to Serilog's SelfLog and swallowed, so the caller sees the
 * batch as handled.
 */
namespace RenvoVio.Logging.Database
{
    using System;
    using System.Threading.Tasks;
    using System.Linq;
    using System.Collections.Generic;
    using Serilog.Debugging;
    using Serilog.Events;
    using Serilog.Sinks.PeriodicBatching;
    using RenvoVio.Workflow.Core.Runtime;

    public class DatabaseSink : IBatchedLogEventSink
    {
        private readonly ILogPersistenceProvider _logPersistenceProvider;
        private readonly WorkflowRuntime _runtime;

        public DatabaseSink(WorkflowRuntime runtime,
                            ILogPersistenceProvider logPersistenceProvider,
                            int batchSizeLimit,
                            TimeSpan period)
        {
            this._logPersistenceProvider = logPersistenceProvider;
            this._runtime = runtime;
        }

        public async Task EmitBatchAsync(IEnumerable<LogEvent> batch)
        {
            // Materialized once so the save and the error count both use the same list of events.
            var localBaych = batch.ToList();
            try
            {
                await this._logPersistenceProvider.SaveMessagesAsync(localBaych).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                SelfLog.WriteLine("Unable to write {0} log entries to the database due to following error: {1}", localBaych.Count(), ex.Message);
            }
        }

        /// <summary>
        /// A period with no events needs no database work.
        /// </summary>
        public Task OnEmptyBatchAsync()
        {
            return Task.CompletedTask;
        }
    }
}
