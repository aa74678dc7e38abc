/*
 * Records operation statistics, reads aggregated statistics reports, and saves and loads process
 * log messages across MSSQL, PostgreSQL, MySQL, Oracle and MongoDB stores. Each public method
 * switches on the concrete type of the runtime's PersistenceProvider and forwards to a private
 * overload for that provider; any other provider type throws. The relational report overloads call
 * a database-side routine and map each row into WorkflowReportByStats, adjusting for how each
 * driver returns types. The MongoDB overload delegates to ReportService. Statistics are written
 * one record per operation and cleared by deleting every row, or by dropping the collection on
 * MongoDB.
 */
using Microsoft.Data.SqlClient;
using MongoDB.Driver;
using MySqlConnector;
using Newtonsoft.Json;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using RenvoVio.Logging.Database;
using RenvoVio.Workflow.Core.Logging;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.Workflow.MongoDB;
using RenvoVio.Workflow.MySQL;
using RenvoVio.Workflow.Oracle;
using RenvoVio.Workflow.PostgreSQL;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Model.Entity;
using RenvoVio.WorkflowServer.Model.MongoDB;
using RenvoVio.WorkflowServer.Services.MongoDB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using MSSQL = RenvoVio.WorkflowServer.Model.MSSQL;
using RenvoVio.WorkflowServer.Model.PostgreSQL;
using RenvoVio.WorkflowServer.Model.Oracle;
using RenvoVio.WorkflowServer.Model.MySQL;
using WorkflowServerStats = RenvoVio.WorkflowServer.Model.MongoDB.WorkflowServerStats;

namespace RenvoVio.WorkflowServer
{
    public static partial class DatabaseOperations
    {
        #region ReportWorkflowBase

        /// <summary>
        /// Calls the WorkflowReportByStats function in the provider's schema as a row source. Each
        /// row becomes one report item, with defaults used where a column is null or has another
        /// type than the cast expects.
        /// </summary>
        private static async Task<List<WorkflowReportByStats>> WorkflowReportByStatsAsync(PostgreSQLProvider provider, DateTime from, DateTime to, int period)
        {
            var res = new List<WorkflowReportByStats>();
            using var connection = provider.OpenConnection();

            // OpenConnection may hand back a connection that is already open; ADO.NET connections
            // throw if opened twice, so OpenAsync runs only when the state is not Open.
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync().ConfigureAwait(false);
            }

            // Only the schema name is placed into the SQL text, wrapped in double quotes so a
            // mixed-case name keeps its case; the dates and period go in as bound parameters.
            using var command = new NpgsqlCommand($"SELECT * FROM \"{provider.SchemaName}\".\"WorkflowReportByStats\"(@datefrom, @dateto, @period)", connection);
            // Bound as Timestamp, so from and to are passed without any time zone conversion by
            // the command.
            var parameterDateFrom = new NpgsqlParameter("datefrom", NpgsqlTypes.NpgsqlDbType.Timestamp)
            {
                Value = from
            };
            command.Parameters.Add(parameterDateFrom);

            var parameterDateTo = new NpgsqlParameter("dateto", NpgsqlTypes.NpgsqlDbType.Timestamp)
            {
                Value = to
            };
            command.Parameters.Add(parameterDateTo);

            var parameterPeriod = new NpgsqlParameter("period", NpgsqlTypes.NpgsqlDbType.Integer)
            {
                Value = period
            };
            command.Parameters.Add(parameterPeriod);

            // Rows are streamed: each ReadAsync advances one row, and the reader is disposed
            // before the connection because of the reverse order of the using declarations.
            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);

            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // Date is cast directly, so a null Date throws. The "as long?" pattern gives null
                // for DBNull or for any non-long value, so Count falls back to 0 then. IsSuccess
                // defaults to true when null. For example, a row with DurationAVG null and
                // DurationMAX 900 yields DurationAVG 0 and DurationMAX 900.
                res.Add(new WorkflowReportByStats
                {
                    Date = (DateTime)reader["Date"],
                    SchemeCode = reader["SchemeCode"] as string,
                    Type = reader["Type"] as string,
                    IsSuccess = (reader["IsSuccess"] as bool?) ?? true,
                    Count = (reader["Count"] as long?) ?? 0,
                    DurationAVG = reader["DurationAVG"] is long ? (long)reader["DurationAVG"] : 0,
                    DurationMAX = reader["DurationMAX"] is long ? (long)reader["DurationMAX"] : 0,
                    DurationMIN = reader["DurationMIN"] is long ? (long)reader["DurationMIN"] : 0
                });
            }

            return res;
        }

        /// <summary>
        /// MySQL variant of the report read. It runs the same query as a stored procedure and reads
        /// the type column under the name OperationType instead of Type.
        /// </summary>
        private static async Task<List<WorkflowReportByStats>> WorkflowReportByStatsAsync(MySQLProvider provider, DateTime from, DateTime to, int period)
        {
            var res = new List<WorkflowReportByStats>();
            using var connection = provider.OpenConnection();

            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync().ConfigureAwait(false);
            }

            // With CommandType.StoredProcedure the connector builds the procedure call itself and
            // matches the datefrom, dateto and period parameters by name, so these names must
            // equal the procedure's parameter names.
            using var command = new MySqlCommand("WorkflowReportByStats", connection) { CommandType = CommandType.StoredProcedure };
            var parameterDateFrom = new MySqlParameter("datefrom", MySqlDbType.DateTime)
            {
                Value = from
            };
            command.Parameters.Add(parameterDateFrom);

            var parameterDateTo = new MySqlParameter("dateto", MySqlDbType.DateTime)
            {
                Value = to
            };
            command.Parameters.Add(parameterDateTo);

            var parameterPeriod = new MySqlParameter("period", MySqlDbType.Int32)
            {
                Value = period
            };
            command.Parameters.Add(parameterPeriod);

            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // The mapping matches the PostgreSQL one apart from the OperationType column; the
                // same null and type fallbacks apply.
                res.Add(new WorkflowReportByStats
                {
                    Date = (DateTime)reader["Date"],
                    SchemeCode = reader["SchemeCode"] as string,
                    Type = reader["OperationType"] as string,
                    IsSuccess = (reader["IsSuccess"] as bool?) ?? true,
                    Count = (reader["Count"] as long?) ?? 0,
                    DurationAVG = reader["DurationAVG"] is long ? (long)reader["DurationAVG"] : 0,
                    DurationMAX = reader["DurationMAX"] is long ? (long)reader["DurationMAX"] : 0,
                    DurationMIN = reader["DurationMIN"] is long ? (long)reader["DurationMIN"] : 0
                });
            }

            return res;
        }

        /// <summary>
        /// Oracle variant of the report read. It queries the WorkflowReportByStats table function
        /// through table(...). Oracle NUMBER columns come back as decimal and the flag as a string,
        /// so the mapping converts them to long and bool.
        /// </summary>
        private static async Task<List<WorkflowReportByStats>> WorkflowReportByStatsAsync(OracleProvider provider, DateTime from, DateTime to, int period)
        {
            var res = new List<WorkflowReportByStats>();
            using var connection = provider.OpenConnection();

            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync().ConfigureAwait(false);
            }

            // ODP.NET binds parameters by position unless BindByName is set, so the three Add
            // calls below must stay in the same order as :datefrom, :dateto and :period in the
            // text.
            using var command = new OracleCommand("select * from table(WorkflowReportByStats(:datefrom, :dateto, :period))", connection) { CommandType = CommandType.Text };
            var parameterDateFrom = new OracleParameter("datefrom", OracleDbType.Date)
            {
                Value = from
            };
            command.Parameters.Add(parameterDateFrom);

            var parameterDateTo = new OracleParameter("dateto", OracleDbType.Date)
            {
                Value = to
            };
            command.Parameters.Add(parameterDateTo);

            var parameterPeriod = new OracleParameter("period", OracleDbType.Int32)
            {
                Value = period
            };
            command.Parameters.Add(parameterPeriod);

            using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // IsSuccess is true only when the column holds the string "1"; null or any other
                // value gives false. Count and the MAX/MIN durations are decimals truncated to
                // long, e.g. 12.9 becomes 12. DurationAVG is read by ordinal 5, so it depends on
                // the column order Date, SchemeCode, Type, IsSuccess, Count, DurationAVG. GetFloat
                // there is truncated by the long cast, e.g. 1234.7 gives 1234.
                res.Add(new WorkflowReportByStats
                {
                    Date = (DateTime)reader["Date"],
                    SchemeCode = reader["SchemeCode"] as string,
                    Type = reader["Type"] as string,
                    IsSuccess = (reader["IsSuccess"] as string == "1"),
                    Count = (long)((reader["Count"] as decimal?) ?? 0),
                    DurationAVG = (long)(reader.IsDBNull(5) ? 0 : reader.GetFloat(5)),
                    DurationMAX = (long)(reader["DurationMAX"] is decimal ? (decimal)reader["DurationMAX"] : 0),
                    DurationMIN = (long)(reader["DurationMIN"] is decimal ? (decimal)reader["DurationMIN"] : 0)
                });
            }

            return res;
        }

        /// <summary>
        /// Not async: the task from a ReportService built for this call is returned directly, so
        /// its exceptions surface when the caller awaits.
        /// </summary>
        private static Task<List<WorkflowReportByStats>> WorkflowReportByStatsAsync(MongoDBProvider provider, DateTime from, DateTime to, int period)
        {
            var reportService = new ReportService(provider);
            return reportService.WorkflowReportByStats(from, to, period);
        }
        #endregion ReportWorkflowBase

        #region Stats

        /// <summary>
        /// Entry point for recording one timed operation. processId may be null for operations not
        /// tied to a process. The provider's runtime type picks the overload.
        /// </summary>
        public static Task AddStatAsync(WorkflowRuntime wfruntime, string operation, Guid? processId, DateTime dateStart, DateTime dateEnd, bool isSuccess)
        {
            switch (wfruntime.PersistenceProvider)
            {
                case MSSQLProvider mssql:
                    return AddStatAsync(mssql, operation, processId, dateStart, dateEnd, isSuccess); ;
                case PostgreSQLProvider pgsql:
                    return AddStatAsync(pgsql, operation, processId, dateStart, dateEnd, isSuccess); ;
                case MySQLProvider mysql:
                    return AddStatAsync(mysql, operation, processId, dateStart, dateEnd, isSuccess); ;
                case OracleProvider oracle:
                    return AddStatAsync(oracle, operation, processId, dateStart, dateEnd, isSuccess); ;
                case MongoDBProvider mongodb:
                    return AddStatAsync(mongodb, operation, processId, dateStart, dateEnd, isSuccess); ;
                default:
                    throw new Exception("This provider is unsupported!");
            }
        }

        /// <summary>
        /// Each relational overload builds the same entity with a new Guid id. Duration is the span
        /// in whole milliseconds: a start at 10:00:00.000 and an end at 10:00:01.250 give 1250, and
        /// fractional milliseconds are cut off by the int cast.
        /// </summary>
        private static async Task AddStatAsync(MSSQLProvider provider, string operation, Guid? processId, DateTime dateStart, DateTime dateEnd, bool isSuccess)
        {
            using var connection = provider.OpenConnection();

            var entity = new WorkflowServerStatsEntity
            {
                Id = Guid.NewGuid(),
                DateFrom = dateStart,
                DateTo = dateEnd,
                ProcessId = processId,
                Type = operation,
                Duration = (int)(dateEnd - dateStart).TotalMilliseconds ,
                IsSuccess = isSuccess
            };

            // The MSSQL extension is called in static form through the MSSQL namespace alias
            // rather than as provider.WorkflowServerStats().
            await MSSQL.MSSQLProviderExtensions.WorkflowServerStats(provider).InsertAsync(connection, entity).ConfigureAwait(false);
        }
        /// <summary>
        /// Same record as the MSSQL overload, written through the PostgreSQL WorkflowServerStats
        /// table extension on the connection opened above.
        /// </summary>
        private static async Task AddStatAsync(PostgreSQLProvider provider, string operation, Guid? processId, DateTime dateStart, DateTime dateEnd, bool isSuccess)
        {
            using var connection = provider.OpenConnection();

            var entity = new WorkflowServerStatsEntity
            {
                Id = Guid.NewGuid(),
                DateFrom = dateStart,
                DateTo = dateEnd,
                ProcessId = processId,
                Type = operation,
                Duration = (int)(dateEnd - dateStart).TotalMilliseconds,
                IsSuccess = isSuccess
            };

            await provider.WorkflowServerStats().InsertAsync(connection, entity).ConfigureAwait(false);
        }
        /// <summary>
        /// Same record again, inserted through the MySQL table extension.
        /// </summary>
        private static async Task AddStatAsync(MySQLProvider provider, string operation, Guid? processId, DateTime dateStart, DateTime dateEnd, bool isSuccess)
        {
            using var connection = provider.OpenConnection();

            var entity = new WorkflowServerStatsEntity
            {
                Id = Guid.NewGuid(),
                DateFrom = dateStart,
                DateTo = dateEnd,
                ProcessId = processId,
                Type = operation,
                Duration = (int)(dateEnd - dateStart).TotalMilliseconds,
                IsSuccess = isSuccess
            };

            await provider.WorkflowServerStats().InsertAsync(connection, entity).ConfigureAwait(false);
        }
        /// <summary>
        /// Same record again, inserted through the Oracle table extension.
        /// </summary>
        private static async Task AddStatAsync(OracleProvider provider, string operation, Guid? processId, DateTime dateStart, DateTime dateEnd, bool isSuccess)
        {
            using var connection = provider.OpenConnection();

            var entity = new WorkflowServerStatsEntity
            {
                Id = Guid.NewGuid(),
                DateFrom = dateStart,
                DateTo = dateEnd,
                ProcessId = processId,
                Type = operation,
                Duration = (int)(dateEnd - dateStart).TotalMilliseconds,
                IsSuccess = isSuccess
            };

            await provider.WorkflowServerStats().InsertAsync(connection, entity);
        }

        /// <summary>
        /// MongoDB stores the Mongo model type rather than the relational entity. The fields are
        /// filled identically, including the millisecond Duration.
        /// </summary>
        private static async Task AddStatAsync(MongoDBProvider provider, string operation, Guid? processId, DateTime dateStart, DateTime dateEnd, bool isSuccess)
        {
            var entity = new WorkflowServerStats
            {
                Id = Guid.NewGuid(),
                DateFrom = dateStart,
                DateTo = dateEnd,
                ProcessId = processId,
                Type = operation,
                Duration = (int)(dateEnd - dateStart).TotalMilliseconds,
                IsSuccess = isSuccess
            };

            // The collection name "WorkflowServerStats" must match the one dropped in the MongoDB
            // ClearStatsAsync overload, or clearing would miss these documents.
            await provider.Store.GetCollection<WorkflowServerStats>("WorkflowServerStats").InsertOneAsync(entity).ConfigureAwait(false);
        }

        /// <summary>
        /// Removes all stored statistics for the runtime's provider. There is no date or process
        /// filter.
        /// </summary>
        public static Task ClearStatsAsync(WorkflowRuntime wfruntime)
        {
            switch (wfruntime.PersistenceProvider)
            {
                case MSSQLProvider mssql:
                    return ClearStatsAsync(mssql);
                case PostgreSQLProvider pgsql:
                    return ClearStatsAsync(pgsql);
                case MySQLProvider mysql:
                    return ClearStatsAsync(mysql);
                case OracleProvider oracle:
                    return ClearStatsAsync(oracle);
                case MongoDBProvider mongodb:
                    return ClearStatsAsync(mongodb);
                default:
                    throw new Exception("This provider is unsupported!");
            }
        }

        /// <summary>
        /// Same open-if-needed step as the report reads, then an unfiltered DELETE that removes
        /// every statistics row.
        /// </summary>
        private static async Task ClearStatsAsync(MSSQLProvider provider)
        {
            using var connection = provider.OpenConnection();

            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync().ConfigureAwait(false);
            }

            // The table name comes from the table extension's ObjectName and is placed into the
            // SQL text. The MySQL overload uses DbTableName instead.
            var sql = $"DELETE FROM {MSSQL.MSSQLProviderExtensions.WorkflowServerStats(provider).ObjectName}";
            using var command = new SqlCommand(sql, connection);
            await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        private static async Task ClearStatsAsync(PostgreSQLProvider provider)
        {
            using var connection = provider.OpenConnection();

            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync().ConfigureAwait(false);
            }

            var sql = $"DELETE FROM {provider.WorkflowServerStats().ObjectName}";
            using var command = new NpgsqlCommand(sql, connection);
            await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        private static async Task ClearStatsAsync(MySQLProvider provider)
        {
            using var connection = provider.OpenConnection();

            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync().ConfigureAwait(false);
            }

            // MySQL takes the table name from DbTableName rather than ObjectName.
            var sql = $"DELETE FROM {provider.WorkflowServerStats().DbTableName}";
            using var command = new MySqlCommand(sql, connection);
            await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        private static async Task ClearStatsAsync(OracleProvider provider)
        {
            using var connection = provider.OpenConnection();

            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync().ConfigureAwait(false);
            }

            var sql = $"DELETE FROM {provider.WorkflowServerStats().ObjectName}";
            using var command = new OracleCommand(sql, connection);
            await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Dropping the collection removes its documents and any indexes on it. MongoDB creates the
        /// collection again on the next InsertOneAsync in AddStatAsync.
        /// </summary>
        private static async Task ClearStatsAsync(MongoDBProvider provider)
        {
            await provider.Store.DropCollectionAsync("WorkflowServerStats");
        }

        #endregion Stats

        #region Persistence operations

        /// <summary>
        /// Expression-bodied, so every access creates a new Lazy. Each .Value call therefore runs
        /// MSSQL.WorkflowProcessLogs.ToDataTable again and returns a fresh DataTable, with nothing
        /// cached between calls.
        /// </summary>
        private static Lazy<DataTable> ProcessLogTable => new Lazy<DataTable>(MSSQL.WorkflowProcessLogs.ToDataTable);

        /// <summary>
        /// Saves a batch of log messages. A null or empty batch returns a completed task without
        /// touching the store. Any() reads the first element, and the save enumerates messages
        /// again, so a lazily produced sequence is enumerated twice.
        /// </summary>
        public static Task SaveProcessLogMessagesAsync(WorkflowRuntime runtime, IEnumerable<ProcessLog> messages)
        {
            if (messages == null || !messages.Any())
            {
                return Task.CompletedTask;
            }

            // These column names drive SaveRowsToDb for all four relational providers. They have
            // to exist in the table built by ProcessLogTable and in each database's log table.
            string[] columns = new[] { "Id", "ProcessId", "Timestamp", "CreatedOn", "SchemeCode", "Message", "Properties", "Exception", "TenantId" };

            switch (runtime.PersistenceProvider)
            {
                case MSSQLProvider mssql:
                    {
                        // All relational providers share the DataTable shape taken from the MSSQL
                        // model; only the provider argument differs.
                        return ProcessLogTable.Value.SaveRowsToDb(messages, mssql, columns);
                    }
                case MySQLProvider mysql:
                    {
                        return ProcessLogTable.Value.SaveRowsToDb(messages, mysql, columns);
                    }
                case PostgreSQLProvider pgsql:
                    {
                        return ProcessLogTable.Value.SaveRowsToDb(messages, pgsql, columns);
                    }
                case OracleProvider oracle:
                    {
                        return ProcessLogTable.Value.SaveRowsToDb(messages, oracle, columns);
                    }
                case MongoDBProvider mongoDB:
                    {
                        // MongoDB does not use the DataTable or the columns list; the messages go
                        // to WriteLogMessages.
                        return WriteLogMessages(messages, mongoDB);
                    }
                default:
                    throw new Exception("This provider is unsupported!");
            }
        }

        /// <summary>
        /// Loads the log entries of one process. It only dispatches: the filtering by processId
        /// happens in the LoadLogMessages overload for the active provider.
        /// </summary>
        public static Task<IEnumerable<ProcessLogEntry>> GetProcessLogsAsync(WorkflowRuntime runtime, Guid processId)
        {
            switch (runtime.PersistenceProvider)
            {
                case MSSQLProvider mssql:
                    {
                        return LoadLogMessages(processId, mssql);
                    }
                case MySQLProvider mysql:
                    {
                        return LoadLogMessages(processId, mysql);
                    }
                case PostgreSQLProvider pgsql:
                    {
                        return LoadLogMessages(processId, pgsql);
                    }
                case OracleProvider oracle:
                    {
                        return LoadLogMessages(processId, oracle);
                    }
                case MongoDBProvider mongoDB:
                    {
                        return LoadLogMessages(processId, mongoDB);
                    }
                default:
                    throw new Exception("This provider is unsupported!");
            }
        }

        /// <summary>
        /// Method to obtain the last process log entries from the database
        /// </summary>
        /// <param name="runtime">It is necessary to determine the database type</param>
        /// <param name="processId">The process ID field of the received logs</param>
        /// <param name="time">Only notes created after this time will be received</param>
        /// <param name="count">Maximum number of records, if 0 then the restriction will not be applied</param>
        /// <returns>Gets <see cref="IEnumerable{ProcessLogEntry}"/> with process logs</returns>
        public static Task<IEnumerable<ProcessLogEntry>> GetLastProcessLogsAsync(WorkflowRuntime runtime, Guid processId, DateTime time = default, int count = 0)
        {
            // LoadLastLogMessages takes count before time, the reverse of this method's parameter
            // order, so the arguments are swapped on purpose in every branch.
            switch (runtime.PersistenceProvider)
            {
                case MSSQLProvider mssql:
                    {
                        return LoadLastLogMessages(processId, count, time, mssql);
                    }
                case MySQLProvider mysql:
                    {
                        return LoadLastLogMessages(processId, count, time, mysql);
                    }
                case PostgreSQLProvider pgsql:
                    {
                        return LoadLastLogMessages(processId, count, time, pgsql);
                    }
                case OracleProvider oracle:
                    {
                        return LoadLastLogMessages(processId, count, time, oracle);
                    }
                case MongoDBProvider mongoDB:
                    {
                        return LoadLastLogMessages(processId, count, time, mongoDB);
                    }
                default:
                    throw new Exception("This provider is unsupported!");
            }
        }
        #endregion Persistence operations
    }
}
