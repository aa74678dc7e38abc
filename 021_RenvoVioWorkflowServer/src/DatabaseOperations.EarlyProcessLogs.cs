/*
 * Extension methods that read a workflow process's log entries from the Oracle, SQL Server, MySQL,
 * PostgreSQL or MongoDB store and turn each stored row into a ProcessLogEntry. The four SQL
 * variants share one pattern: open a connection from the provider, ask its WorkflowProcessLogs
 * accessor for rows by process id, time and count, then project each row, parsing Properties as a
 * JSON object and Exception as a JSON-serialized Exception. The MongoDB variant queries a named
 * collection directly, filtering and sorting on CreatedOn stored as ticks, and rebuilds DateTime
 * values from those ticks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Linq.Expressions;
using RenvoVio.Workflow.Core.Logging;
using System.Data.Common;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.Workflow.MongoDB;
using RenvoVio.WorkflowServer.Model.MSSQL;
using RenvoVio.Workflow.Oracle;
using RenvoVio.Workflow.PostgreSQL;
using RenvoVio.Workflow.MySQL;
using RenvoVio.WorkflowServer.Model.MongoDB;
using WorkflowProcessLogs = RenvoVio.WorkflowServer.Model.MongoDB.WorkflowProcessLogs;
using MongoDB.Driver;
using RenvoVio.WorkflowServer.Model.PostgreSQL;
using RenvoVio.WorkflowServer.Model.Oracle;
using RenvoVio.WorkflowServer.Model.MySQL;


namespace RenvoVio.WorkflowServer
{
    public static partial class DatabaseOperations
    {
        /// <summary>
        /// Unlike the other Oracle method below, this one calls GetLastAsync instead of
        /// GetEarlyAsync, so the accessor decides which entries relative to time are returned. The
        /// projection is a deferred LINQ Select, so JSON parsing runs only when the caller
        /// enumerates the result, and malformed Properties or Exception text throws at that point
        /// rather than at the await.
        /// </summary>
        public static async Task<IEnumerable<ProcessLogEntry>> GetLogAsync(this OracleProvider provider, Guid processId, DateTime time, int count)
        {
            using (var connection = provider.OpenConnection())
            {
                var ls = await provider.WorkflowProcessLogs().GetLastAsync(connection, processId, time, count).ConfigureAwait(false);
                return ls.Select(x => new ProcessLogEntry()
                {
                    ProcessId = x.ProcessId,
                    CreatedOn = x.CreatedOn,
                    Timestamp = x.Timestamp,
                    Message = x.Message,
                    Properties = Newtonsoft.Json.Linq.JObject.Parse(x.Properties),
                    Exception = Newtonsoft.Json.JsonConvert.DeserializeObject<Exception>(x.Exception)
                });
            }
        }

        /// <summary>
        /// Reads through GetEarlyAsync on a SQL Server connection and maps rows the same way as the
        /// Oracle method above, including the deferred projection and its JSON parsing of
        /// Properties and Exception.
        /// </summary>
        public static async Task<IEnumerable<ProcessLogEntry>> GetEarlyProcessLogsMsSqlAsync(this MSSQLProvider provider, Guid processId, DateTime time, int count)
        {
            using (var connection = provider.OpenConnection())
            {
                var ls = await provider.WorkflowProcessLogs().GetEarlyAsync(connection, processId, time, count).ConfigureAwait(false);
                return ls.Select(x => new ProcessLogEntry()
                {
                    ProcessId = x.ProcessId,
                    CreatedOn = x.CreatedOn,
                    Timestamp = x.Timestamp,
                    Message = x.Message,
                    Properties = Newtonsoft.Json.Linq.JObject.Parse(x.Properties),
                    Exception = Newtonsoft.Json.JsonConvert.DeserializeObject<Exception>(x.Exception)
                });
            }
        }

        /// <summary>
        /// MySQL counterpart of the SQL Server method; only the provider type differs, and the rows
        /// come from the MySQL model's GetEarlyAsync.
        /// </summary>
        public static async Task<IEnumerable<ProcessLogEntry>> GetEarlyProcessLogsMySqlAsync(this MySQLProvider provider, Guid processId, DateTime time, int count)
        {
            using (var connection = provider.OpenConnection())
            {
                var ls = await provider.WorkflowProcessLogs().GetEarlyAsync(connection, processId, time, count).ConfigureAwait(false);
                return ls.Select(x => new ProcessLogEntry()
                {
                    ProcessId = x.ProcessId,
                    CreatedOn = x.CreatedOn,
                    Timestamp = x.Timestamp,
                    Message = x.Message,
                    Properties = Newtonsoft.Json.Linq.JObject.Parse(x.Properties),
                    Exception = Newtonsoft.Json.JsonConvert.DeserializeObject<Exception>(x.Exception)
                });
            }
        }

        /// <summary>
        /// PostgreSQL counterpart of the SQL Server method, reading through the PostgreSQL model's
        /// GetEarlyAsync with the same arguments and projection.
        /// </summary>
        public static async Task<IEnumerable<ProcessLogEntry>> GetEarlyProcessLogsPostgreSqlAsync(this PostgreSQLProvider provider, Guid processId, DateTime time, int count)
        {
            using (var connection = provider.OpenConnection())
            {
                var ls = await provider.WorkflowProcessLogs().GetEarlyAsync(connection, processId, time, count).ConfigureAwait(false);
                return ls.Select(x => new ProcessLogEntry()
                {
                    ProcessId = x.ProcessId,
                    CreatedOn = x.CreatedOn,
                    Timestamp = x.Timestamp,
                    Message = x.Message,
                    Properties = Newtonsoft.Json.Linq.JObject.Parse(x.Properties),
                    Exception = Newtonsoft.Json.JsonConvert.DeserializeObject<Exception>(x.Exception)
                });
            }
        }

        /// <summary>
        /// Oracle counterpart of the early-log readers, so an Oracle provider offers both this
        /// GetEarlyAsync path and the GetLastAsync path of GetLogAsync.
        /// </summary>
        public static async Task<IEnumerable<ProcessLogEntry>> GetEarlyProcessLogsOracleAsync(this OracleProvider provider, Guid processId, DateTime time, int count)
        {
            using (var connection = provider.OpenConnection())
            {
                var ls = await provider.WorkflowProcessLogs().GetEarlyAsync(connection, processId, time, count).ConfigureAwait(false);
                return ls.Select(x => new ProcessLogEntry()
                {
                    ProcessId = x.ProcessId,
                    CreatedOn = x.CreatedOn,
                    Timestamp = x.Timestamp,
                    Message = x.Message,
                    Properties = Newtonsoft.Json.Linq.JObject.Parse(x.Properties),
                    Exception = Newtonsoft.Json.JsonConvert.DeserializeObject<Exception>(x.Exception)
                });
            }
        }

        /// <summary>
        /// Unlike the SQL variants, the query and the mapping both finish before returning, and the
        /// result is a concrete list that is empty rather than null when no document matches.
        /// </summary>
        public static async Task<IEnumerable<ProcessLogEntry>> GetLogAsync(this MongoDBProvider provider, Guid processId, DateTime time, int count)
        {
            List<ProcessLogEntry> List = new List<ProcessLogEntry>();
            var col = provider.Store.GetCollection<WorkflowProcessLogs>("WorkflowServerProcessLogs");
            // Newest entries come first. A count of 0 sets Limit to null, so every match is
            // returned; a count of 50 returns at most the 50 newest.
            var options = new FindOptions<WorkflowProcessLogs>
            {
                Sort = MongoDB.Driver.Builders<WorkflowProcessLogs>.Sort.Descending(x => x.CreatedOn),
                Limit = count == 0 ? null : count
            };
            // CreatedOn is stored as a long tick count, so the cutoff is converted to ticks for
            // the comparison in the filter.
            var ticks = time.Ticks;
            // A default time drops the time condition and returns every log of the process.
            // Otherwise only entries strictly later than time match, so an entry created exactly
            // at time is excluded.
            var cursor = await col.FindAsync(x => (x.ProcessId == processId) && (time == default(DateTime) || x.CreatedOn > ticks), options).ConfigureAwait(false);
            var ls = (await cursor.ToListAsync().ConfigureAwait(false));
            if (ls.Count() > 0)
            {
                var logs = ls.AsEnumerable();
                // Stored tick counts become DateTime values through the DateTime(long)
                // constructor, and Properties and Exception are parsed from JSON here, inside the
                // method, because of the ToList call.
                List = logs.Select(x => new ProcessLogEntry()
                {
                    ProcessId = x.ProcessId,
                    CreatedOn = new DateTime(x.CreatedOn),
                    Timestamp = new DateTime(x.Timestamp),
                    Message = x.Message,
                    Properties = Newtonsoft.Json.Linq.JObject.Parse(x.Properties),
                    Exception = Newtonsoft.Json.JsonConvert.DeserializeObject<Exception>(x.Exception)
                }).ToList();
            }

            return List;

        }
    }
}
