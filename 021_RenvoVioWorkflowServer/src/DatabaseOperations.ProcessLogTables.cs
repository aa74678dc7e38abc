/*
 * Writes batches of workflow process log records to whichever database backs the server, and reads
 * them back as ProcessLogEntry objects. Each public method takes the provider as a plain object
 * and switches on its concrete type. For relational stores, the write path picks a SaveRowsToDb
 * overload that uses that engine's bulk mechanism: bulk copy, a multi-row INSERT, binary COPY, or
 * array binding. MongoDB gets a direct document insert. The readers map stored rows back by
 * parsing the JSON text held in Properties and Exception, and an unknown provider yields an empty
 * result.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Data.SqlClient;
using MongoDB.Driver;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using NpgsqlTypes;
using Oracle.ManagedDataAccess.Client;
using RenvoVio.Logging.Database;
using RenvoVio.Workflow.Core.Logging;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.Workflow.MongoDB;
using RenvoVio.Workflow.MySQL;
using RenvoVio.Workflow.Oracle;
using RenvoVio.Workflow.PostgreSQL;
using RenvoVio.WorkflowServer.Model.MongoDB;
using WorkflowProcessLogs = RenvoVio.WorkflowServer.Model.MongoDB.WorkflowProcessLogs;
using RenvoVio.WorkflowServer.Model.MSSQL;
using RenvoVio.WorkflowServer.Model.MySQL;
using RenvoVio.WorkflowServer.Model.Oracle;
using RenvoVio.WorkflowServer.Model.PostgreSQL;
using ConnectionState = System.Data.ConnectionState;
using ProcessLogEntry = RenvoVio.Workflow.Core.Logging.ProcessLogEntry;

namespace RenvoVio.WorkflowServer
{
    public static partial class DatabaseOperations
    {   
        #region LogMessages
        // The columns SaveProcessLogMessagesAsync passes to SaveRowsToDb.
        private static readonly string[] ProcessLogColumns = { "Id", "ProcessId", "Timestamp", "CreatedOn", "SchemeCode", "Message", "Properties", "Exception", "TenantId" };

        /// <summary>
        /// The pattern match both picks the branch and gives the provider its concrete static type,
        /// so the compiler binds the matching SaveRowsToDb extension overload on the shared
        /// ProcessLogTable. Any provider not listed returns a completed task, which silently writes
        /// nothing.
        /// </summary>
        public static Task WriteLogMessages(IEnumerable<ProcessLog> messages, object provider)
        {
            switch (provider)
            {
                case MSSQLProvider mssqlProvider:
                    return ProcessLogTable.Value.SaveRowsToDb(messages, mssqlProvider, ProcessLogColumns);
                case MySQLProvider mySqlProvider:
                    return ProcessLogTable.Value.SaveRowsToDb(messages, mySqlProvider, ProcessLogColumns);
                case PostgreSQLProvider pgSqlProvider:
                    return ProcessLogTable.Value.SaveRowsToDb(messages, pgSqlProvider, ProcessLogColumns);
                case OracleProvider oracleProvider:
                    return ProcessLogTable.Value.SaveRowsToDb(messages, oracleProvider, ProcessLogColumns);
                case MongoDBProvider mongoDbProvider:
                    return WriteLogMessagesAsync_MongoDB(messages, mongoDbProvider);
                default:
                    return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Fills the shared DataTable with one row per message, then streams it to the server
        /// through SqlBulkCopy into the table named by the provider's WorkflowProcessLogs object.
        /// </summary>
        private static async Task SaveRowsToDb(this DataTable logTable, IEnumerable<ProcessLog> messages, MSSQLProvider provider, string[] columns)
        {
            try
            {
                // Rows are filled by column name, so the DataTable must already define each of
                // these nine columns or the indexer throws.
                foreach (var message in messages)
                {
                    var row = logTable.NewRow();
                    row["Id"] = message.Id;
                    row["ProcessId"] = message.ProcessId;
                    row["Timestamp"] = message.Timestamp;
                    row["CreatedOn"] = message.CreatedOn;
                    row["Message"] = message.Message;
                    row["SchemeCode"] = message.SchemeCode;
                    row["Properties"] = message.Properties;
                    row["Exception"] = message.Exception;
                    row["TenantId"] = message.TenantId;

                    logTable.Rows.Add(row);
                }

                // AcceptChanges marks the added rows as Unchanged; the DataTableReader below still
                // returns them, because it reads the current row versions.
                logTable.AcceptChanges();

                var options = new SqlBulkCopyOptions();
                // BatchSize equals the message count, so the whole set goes in one batch; the
                // timeout of 60 is in seconds.
                using (var copy = new SqlBulkCopy(provider.ConnectionString, options)
                {
                    DestinationTableName = provider.WorkflowProcessLogs().ObjectName,
                    BulkCopyTimeout = 60,
                    EnableStreaming = true,
                    BatchSize = messages.Count()
                })
                {
                    // Each mapping pairs a DataTable column with the destination column of the
                    // same name. A column that exists in the DataTable but has no counterpart in
                    // the database table makes the bulk copy fail.
                    foreach (DataColumn column in logTable.Columns)
                    {
                        var colName = column.ColumnName;
                        var mapping = new SqlBulkCopyColumnMapping(colName, colName);
                        copy.ColumnMappings.Add(mapping);
                    }

                    using (var reader = new DataTableReader(logTable))
                    {
                        await copy!.WriteToServerAsync(reader).ConfigureAwait(false);
                    }
                }
            }
            finally
            {
                // The table is cleared even when the copy throws, so the next call starts with an
                // empty table instead of resending these rows.
                logTable.Clear();
            }
        }

        /// <summary>
        /// Sends every message in one multi-row INSERT on a single opened MySQL connection, with
        /// one uniquely named parameter per column per row.
        /// </summary>
        private static async Task SaveRowsToDb(this DataTable logTable, IEnumerable<ProcessLog> messages, MySQLProvider provider, string[] columns)
        {
            await using var connection = provider.OpenConnection();
            // OpenConnection may hand back an already opened connection; it is opened here only
            // when it is not.
            if (connection.State != ConnectionState.Open)
                await connection.OpenAsync().ConfigureAwait(false);

            var sb = new StringBuilder();
            // Column names come from the columns array wrapped in backticks, and their order fixes
            // the order of the placeholders in every VALUES tuple.
            sb.AppendLine($"INSERT INTO `{provider.WorkflowProcessLogs().DbTableName}` ({string.Join(", ", columns.Select(c => $"`{c}`"))})");
            sb.AppendLine("VALUES");
            // For two messages this yields "(@Id0, @ProcessId0, ... @TenantId0)," and then "(@Id1,
            // ... @TenantId1)". The suffix is the row index, so names stay unique across rows.
            for (var i = 0; i < messages.Count(); i++)
            {
                if (i != 0)
                    sb.AppendLine(",");

                sb.Append("(");
                sb.Append(string.Join(", ", columns.Select(c => $"@{c}{i}")));
                sb.Append(")");
            }

            await using var cmd = new MySqlCommand(sb.ToString(), connection);
            var index = 0;
            // The parameter index must advance in step with the loop above. Both walk the same
            // sequence in order, so row i's values land under the names that carry suffix i.
            foreach (var message in messages)
            {
                // Guids are bound as their 16-byte array form, which implies binary columns for Id
                // and ProcessId in this table.
                cmd.Parameters.AddWithValue($"Id{index}", message.Id.ToByteArray());
                cmd.Parameters.AddWithValue($"ProcessId{index}", message.ProcessId.ToByteArray());
                cmd.Parameters.AddWithValue($"Timestamp{index}", message.Timestamp);
                cmd.Parameters.AddWithValue($"CreatedOn{index}", message.CreatedOn);
                cmd.Parameters.AddWithValue($"SchemeCode{index}", message.SchemeCode);
                cmd.Parameters.AddWithValue($"Message{index}", message.Message);
                cmd.Parameters.AddWithValue($"Properties{index}", message.Properties);
                cmd.Parameters.AddWithValue($"Exception{index}", message.Exception);
                cmd.Parameters.AddWithValue($"TenantId{index}", message.TenantId);

                index++;
            }

            await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Streams the messages into PostgreSQL with COPY ... FROM STDIN BINARY through Npgsql's
        /// binary importer.
        /// </summary>
        private static async Task SaveRowsToDb(this DataTable logTable, IEnumerable<ProcessLog> messages, PostgreSQLProvider provider, string[] columns)
        {
            await using var connection = provider.OpenConnection();
            if (connection.State != ConnectionState.Open)
                await connection.OpenAsync().ConfigureAwait(false);

            // Column names are double-quoted so PostgreSQL keeps their mixed case instead of
            // folding them to lower case.
            var writer = connection.BeginBinaryImport($"COPY {provider.WorkflowProcessLogs().ObjectName}({string.Join(", ", columns.Select(c => $"\"{c}\""))}) FROM STDIN BINARY;");
            try
            {
                foreach (var message in messages)
                {
                    // Each row's Write calls must follow the exact order and count of the COPY
                    // column list: Id, ProcessId, Timestamp, CreatedOn, SchemeCode, Message,
                    // Properties, Exception, TenantId. A wrong order or type corrupts the row or
                    // fails the import.
                    writer.StartRow();
                    writer.Write(message.Id, NpgsqlDbType.Uuid);
                    writer.Write(message.ProcessId, NpgsqlDbType.Uuid);
                    writer.Write(message.Timestamp, NpgsqlDbType.Timestamp);
                    writer.Write(message.CreatedOn, NpgsqlDbType.Timestamp);
                    writer.Write(message.SchemeCode, NpgsqlDbType.Text);
                    writer.Write(message.Message, NpgsqlDbType.Text);
                    writer.Write(message.Properties, NpgsqlDbType.Text);
                    writer.Write(message.Exception, NpgsqlDbType.Text);
                    writer.Write(message.TenantId, NpgsqlDbType.Text);
                }

                // CompleteAsync commits the imported rows. If an exception skips it, disposing the
                // importer in the finally block cancels the COPY, so no partial batch is kept.
                await writer.CompleteAsync().ConfigureAwait(false);
            }
            finally
            {
                await writer.DisposeAsync();
            }
        }

        /// <summary>
        /// Inserts every message with one Oracle statement executed through array binding. The
        /// driver runs the INSERT once per array element, so ArrayBindCount rows go in one round
        /// trip.
        /// </summary>
        private static async Task SaveRowsToDb(this DataTable logTable, IEnumerable<ProcessLog> messages, OracleProvider provider, string[] columns)
        {
            await using var connection = provider.OpenConnection();
            if (connection.State != ConnectionState.Open)
                await connection.OpenAsync().ConfigureAwait(false);

            await using var command = connection.CreateCommand();
            command.CommandText =
                $"INSERT INTO {provider.WorkflowProcessLogs().ObjectName} (ID, PROCESSID, TIMESTAMP, CREATEDON, SCHEMECODE, MESSAGE, PROPERTIES, EXCEPTION, TENANTID) VALUES (:id, :processid, :timestamp, :createdon, :schemecode, :message, :properties, :exception, :tenantid)";
            command.CommandType = CommandType.Text;
            // BindByName makes the driver match parameters to the :name placeholders by name.
            // Without it they would bind by position, the order in which they are added.
            command.BindByName = true;
            // ArrayBindCount has to equal the length of every parameter array below. Each array is
            // built from the same sequence, so all nine have one element per message.
            command.ArrayBindCount = messages.Count();
            // Guids are passed as RAW byte arrays, and the long text fields (Message, Properties,
            // Exception) as NCLOB.
            command.Parameters.Add(":id", OracleDbType.Raw, messages.Select(m => m.Id.ToByteArray()).ToArray(),
                ParameterDirection.Input);
            command.Parameters.Add(":processid", OracleDbType.Raw,
                messages.Select(m => m.ProcessId.ToByteArray()).ToArray(), ParameterDirection.Input);
            command.Parameters.Add(":timestamp", OracleDbType.TimeStamp, messages.Select(m => m.Timestamp).ToArray(),
                ParameterDirection.Input);
            command.Parameters.Add(":createdon", OracleDbType.TimeStamp, messages.Select(m => m.CreatedOn).ToArray(),
                ParameterDirection.Input);
            command.Parameters.Add(":schemecode", OracleDbType.NVarchar2, messages.Select(m => m.SchemeCode).ToArray(),
                ParameterDirection.Input);
            command.Parameters.Add(":message", OracleDbType.NClob, messages.Select(m => m.Message).ToArray(),
                ParameterDirection.Input);
            command.Parameters.Add(":properties", OracleDbType.NClob,
                messages.Select(m => m.Properties).ToArray(), ParameterDirection.Input);
            command.Parameters.Add(":exception", OracleDbType.NClob, messages.Select(m => m.Exception).ToArray(),
                ParameterDirection.Input);
            command.Parameters.Add(":tenantid", OracleDbType.NVarchar2, messages.Select(m => m.TenantId).ToArray(),
                ParameterDirection.Input);

            await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Inserts one document per message into the fixed collection WorkflowServerProcessLogs.
        /// Both DateTime values are converted to their Ticks count, so the stored form keeps no
        /// DateTimeKind.
        /// </summary>
        private static async Task WriteLogMessagesAsync_MongoDB(IEnumerable<ProcessLog> messages, MongoDBProvider provider)
        {
            var collection = provider.Store.GetCollection<WorkflowProcessLogs>("WorkflowServerProcessLogs");
            await collection.InsertManyAsync(messages.Select(x => new WorkflowProcessLogs
            {
                Id = x.Id,
                ProcessId = x.ProcessId,
                CreatedOn = x.CreatedOn.Ticks,
                Timestamp = x.Timestamp.Ticks,
                SchemeCode = x.SchemeCode,
                Message = x.Message,
                Exception = x.Exception,
                Properties = x.Properties,
                TenantId = x.TenantId
            })).ConfigureAwait(false);
        }
        #endregion
    
        #region LoadLogMessages
        /// <summary>
        /// Same dispatch as WriteLogMessages, but for reading every log record of one process. An
        /// unrecognised provider returns an empty list rather than throwing.
        /// </summary>
        public static Task<IEnumerable<ProcessLogEntry>> LoadLogMessages(Guid processId, object provider)
        {
            switch (provider)
            {
                case MSSQLProvider mssqlProvider:
                    return LoadLogMessages_MSSQL(processId, mssqlProvider);
                case MySQLProvider mySqlProvider:
                    return LoadLogMessages_MySQL(processId, mySqlProvider);
                case PostgreSQLProvider pgSqlProvider:
                    return LoadLogMessages_PgSQL(processId, pgSqlProvider);
                case OracleProvider oracleProvider:
                    return LoadLogMessages_Oracle(processId, oracleProvider);
                case MongoDBProvider mongoDbProvider:
                    return LoadLogMessages_MongoDB(processId, mongoDbProvider);
                default:
                    return Task.FromResult<IEnumerable<ProcessLogEntry>>(new List<ProcessLogEntry>());
            }
        }

        /// <summary>
        /// Reads the process's rows through the provider's WorkflowProcessLogs object on a new
        /// connection, then projects them. Select is deferred, so the JObject.Parse and JsonConvert
        /// calls run only when the caller enumerates the result, and malformed JSON surfaces there.
        /// </summary>
        private static async Task<IEnumerable<ProcessLogEntry>> LoadLogMessages_MSSQL(Guid processId, MSSQLProvider provider)
        {
            await using var connection = provider.OpenConnection();
            var logs = await provider.WorkflowProcessLogs()
                .GetAsync(connection, processId)
                .ConfigureAwait(false);
            // Only ProcessId, the two dates, Message, Properties and Exception are carried into
            // ProcessLogEntry. Properties must hold a JSON object and Exception JSON for an
            // Exception.
            return logs.Select(x =>
                new ProcessLogEntry()
                {
                    ProcessId = x.ProcessId,
                    CreatedOn = x.CreatedOn,
                    Timestamp = x.Timestamp,
                    Message = x.Message,
                    Properties = JObject.Parse(x.Properties),
                    Exception = JsonConvert.DeserializeObject<Exception>(x.Exception)
                }
            );
        }

        /// <summary>
        /// Same read-and-project steps as the MSSQL loader, against the MySQL provider's
        /// WorkflowProcessLogs object.
        /// </summary>
        private static async Task<IEnumerable<ProcessLogEntry>> LoadLogMessages_MySQL(Guid processId, MySQLProvider provider)
        {
            await using var connection = provider.OpenConnection();
            var logs = await provider.WorkflowProcessLogs()
                .GetAsync(connection, processId)
                .ConfigureAwait(false);
            return logs.Select(x =>
                new ProcessLogEntry()
                {
                    ProcessId = x.ProcessId,
                    CreatedOn = x.CreatedOn,
                    Timestamp = x.Timestamp,
                    Message = x.Message,
                    Properties = JObject.Parse(x.Properties),
                    Exception = JsonConvert.DeserializeObject<Exception>(x.Exception)
                }
            );
        }

        /// <summary>
        /// Same read-and-project steps as the MSSQL loader, against the PostgreSQL provider's
        /// WorkflowProcessLogs object.
        /// </summary>
        private static async Task<IEnumerable<ProcessLogEntry>> LoadLogMessages_PgSQL(Guid processId, PostgreSQLProvider provider)
        {
            await using var connection = provider.OpenConnection();
            var logs = await provider.WorkflowProcessLogs()
                .GetAsync(connection, processId)
                .ConfigureAwait(false);
            return logs.Select(x =>
                new ProcessLogEntry()
                {
                    ProcessId = x.ProcessId,
                    CreatedOn = x.CreatedOn,
                    Timestamp = x.Timestamp,
                    Message = x.Message,
                    Properties = JObject.Parse(x.Properties),
                    Exception = JsonConvert.DeserializeObject<Exception>(x.Exception)
                }
            );
        }

        /// <summary>
        /// Same read-and-project steps as the MSSQL loader, against the Oracle provider's
        /// WorkflowProcessLogs object.
        /// </summary>
        private static async Task<IEnumerable<ProcessLogEntry>> LoadLogMessages_Oracle(Guid processId, OracleProvider provider)
        {
            await using var connection = provider.OpenConnection();
            var logs = await provider.WorkflowProcessLogs()
                .GetAsync(connection, processId)
                .ConfigureAwait(false);
            return logs.Select(x =>
                new ProcessLogEntry()
                {
                    ProcessId = x.ProcessId,
                    CreatedOn = x.CreatedOn,
                    Timestamp = x.Timestamp,
                    Message = x.Message,
                    Properties = JObject.Parse(x.Properties),
                    Exception = JsonConvert.DeserializeObject<Exception>(x.Exception)
                }
            );
        }

        /// <summary>
        /// Queries the collection written by WriteLogMessagesAsync_MongoDB for documents with a
        /// matching ProcessId and materialises the cursor into a list.
        /// </summary>
        private static async Task<IEnumerable<ProcessLogEntry>> LoadLogMessages_MongoDB(Guid processId, MongoDBProvider provider)
        {
            var result = new List<ProcessLogEntry>();
            var collection = provider.Store.GetCollection<WorkflowProcessLogs>("WorkflowServerProcessLogs");
            var cursor = await collection.FindAsync(x => x.ProcessId == processId).ConfigureAwait(false);
            var resultList = await cursor.ToListAsync().ConfigureAwait(false);
            // When no document matches, the empty list created above is returned unchanged.
            if (resultList.Count > 0)
            {
                // The stored tick counts are turned back into DateTime values with Kind
                // Unspecified. The ToList call does the JSON parsing here, not later at the
                // caller.
                result = resultList.Select(x =>
                    new ProcessLogEntry()
                    {
                        ProcessId = x.ProcessId,
                        CreatedOn = new DateTime(x.CreatedOn),
                        Timestamp = new DateTime(x.Timestamp),
                        Message = x.Message,
                        Properties = JObject.Parse(x.Properties),
                        Exception = JsonConvert.DeserializeObject<Exception>(x.Exception)
                    }
                ).ToList();
            }

            return result;
        }

        #endregion
    
        #region LoadLastLogMessages
        /// <summary>
        /// Note the argument order: this method takes count before time, but the private loaders
        /// take time before count, and the switch passes them through accordingly. Only MSSQL,
        /// MySQL and PostgreSQL are handled; Oracle, MongoDB and any other provider get an empty
        /// list.
        /// </summary>
        public static Task<IEnumerable<ProcessLogEntry>> LoadLastLogMessages(Guid processId, int count, DateTime time, object provider)
        {
            switch (provider)
            {
                case MSSQLProvider mssqlProvider:
                    return LoadLastLogMessages_MSSQL(processId, time, count, mssqlProvider);
                case MySQLProvider mySqlProvider:
                    return LoadLastLogMessages_MySQL(processId, time, count, mySqlProvider);
                case PostgreSQLProvider pgSqlProvider:
                    return LoadLastLogMessages_PgSQL(processId, time, count, pgSqlProvider);
                default:
                    return Task.FromResult<IEnumerable<ProcessLogEntry>>(new List<ProcessLogEntry>());
            }
        }

        /// <summary>
        /// GetLastAsync receives the process id, the time and the count, and its rows are mapped
        /// exactly as in LoadLogMessages_MSSQL, with the same deferred JSON parsing.
        /// </summary>
        private static async Task<IEnumerable<ProcessLogEntry>> LoadLastLogMessages_MSSQL(Guid processId, DateTime time, int count, MSSQLProvider provider)
        {
            await using var connection = provider.OpenConnection();
            var logs = await provider.WorkflowProcessLogs()
                .GetLastAsync(connection, processId, time, count)
                .ConfigureAwait(false);
            return logs.Select(x =>
                new ProcessLogEntry()
                {
                    ProcessId = x.ProcessId,
                    CreatedOn = x.CreatedOn,
                    Timestamp = x.Timestamp,
                    Message = x.Message,
                    Properties = JObject.Parse(x.Properties),
                    Exception = JsonConvert.DeserializeObject<Exception>(x.Exception)
                }
            );
        }

        /// <summary>
        /// MySQL counterpart of LoadLastLogMessages_MSSQL; filtering by time and count happens
        /// inside GetLastAsync.
        /// </summary>
        private static async Task<IEnumerable<ProcessLogEntry>> LoadLastLogMessages_MySQL(Guid processId, DateTime time, int count, MySQLProvider provider)
        {
            await using var connection = provider.OpenConnection();
            var logs = await provider.WorkflowProcessLogs()
                .GetLastAsync(connection, processId, time, count)
                .ConfigureAwait(false);
            return logs.Select(x =>
                new ProcessLogEntry()
                {
                    ProcessId = x.ProcessId,
                    CreatedOn = x.CreatedOn,
                    Timestamp = x.Timestamp,
                    Message = x.Message,
                    Properties = JObject.Parse(x.Properties),
                    Exception = JsonConvert.DeserializeObject<Exception>(x.Exception)
                }
            );
        }

        /// <summary>
        /// PostgreSQL counterpart of LoadLastLogMessages_MSSQL. The projection is lazy, so the rows
        /// are parsed only when the returned sequence is enumerated.
        /// </summary>
        private static async Task<IEnumerable<ProcessLogEntry>> LoadLastLogMessages_PgSQL(Guid processId, DateTime time, int count, PostgreSQLProvider provider)
        {
            await using var connection = provider.OpenConnection();
            var logs = await provider.WorkflowProcessLogs()
                .GetLastAsync(connection, processId, time, count)
                .ConfigureAwait(false);
            return logs.Select(x =>
                new ProcessLogEntry()
                {
                    ProcessId = x.ProcessId,
                    CreatedOn = x.CreatedOn,
                    Timestamp = x.Timestamp,
                    Message = x.Message,
                    Properties = JObject.Parse(x.Properties),
                    Exception = JsonConvert.DeserializeObject<Exception>(x.Exception)
                }
            );
        }
        #endregion
    }
}
