/*
 * Writes server log entries to the configured store and reads them back in filtered, sorted pages.
 * Each public method switches on the concrete type of the runtime's persistence provider and
 * forwards to the overload or helper for that provider; a provider outside the five handled types
 * throws. The writers each assign a new Guid Id per entry but batch differently: the MSSQL path
 * uses bulk copy, the MySQL path runs one insert per entry, the PostgreSQL path uses a single
 * unnest insert, the Oracle path uses array binding and the MongoDB path uses InsertMany. The SQL
 * readers count matching rows first and fetch a page only when there are any, while the MongoDB
 * reader builds the whole query in LINQ.
 */
using MongoDB.Driver;
using Newtonsoft.Json;
using RenvoVio.Logging.Database;
using RenvoVio.Workflow.Core.Logging;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.Workflow.MongoDB;
using RenvoVio.Workflow.MySQL;
using RenvoVio.Workflow.Oracle;
using RenvoVio.Workflow.PostgreSQL;
using RenvoVio.WorkflowServer.Logging;
using RenvoVio.WorkflowServer.Model.MSSQL;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using RenvoVio.WorkflowServer.Model.PostgreSQL;
using RenvoVio.WorkflowServer.Model.Oracle;
using RenvoVio.WorkflowServer.Model.MySQL;

namespace RenvoVio.WorkflowServer
{
    public static partial class DatabaseOperations
    {
        /// <summary>
        /// Passes processId, time and count unchanged to the helper for the concrete provider type;
        /// an unknown provider gets a plain Exception rather than an empty result.
        /// </summary>
        public static Task<IEnumerable<ProcessLogEntry>> GetEarlyProcessLogsAsync(WorkflowRuntime runtime,
            Guid processId, DateTime time, int count)
        {
			switch (runtime.PersistenceProvider)
			{
				case MSSQLProvider msSqlProvider:
					return GetEarlyProcessLogsMsSqlAsync(msSqlProvider, processId, time, count);
				case MySQLProvider mySqlProvider:
					return GetEarlyProcessLogsMySqlAsync(mySqlProvider, processId, time, count);
				case PostgreSQLProvider postgresqlProvider:
					return GetEarlyProcessLogsPostgreSqlAsync(postgresqlProvider, processId, time, count);
				case OracleProvider oracleProvider:
					return GetEarlyProcessLogsOracleAsync(oracleProvider, processId, time, count);
				case MongoDBProvider mongoDBProvider:
					return GetEarlyProcessLogsMongoAsync(mongoDBProvider, processId, time, count);
				default:
					throw new Exception("This provider is unsupported!");
			}
        }

		/// <summary>
		/// Several overloads enumerate messages more than once (Count() plus one Select per
		/// column), so a deferred sequence would be re-run on each pass; pass a materialized
		/// collection so every pass sees the same entries in the same order, which the PostgreSQL
		/// and Oracle column arrays rely on.
		/// </summary>
		public static Task SaveLogMessagesAsync(WorkflowRuntime runtime,
		    IEnumerable<LogEntry> messages)
		{
			switch (runtime.PersistenceProvider)
			{
				case MSSQLProvider msSqlProvider:
					return SaveLogMessagesAsync(msSqlProvider, messages);
				case MySQLProvider mySqlProvider:
					return SaveLogMessagesAsync(mySqlProvider, messages);
				case PostgreSQLProvider postgresqlProvider:
					return SaveLogMessagesAsync(postgresqlProvider, messages);
				case OracleProvider oracleProvider:
					return SaveLogMessagesAsync(oracleProvider, messages);
				case MongoDBProvider mongoDBProvider:
					return SaveLogMessagesAsync(mongoDBProvider, messages);
				default:
					throw new Exception("This provider is unsupported!");
			}
		}

		/// <summary>
		/// Being expression-bodied, each read creates a new Lazy and so a new DataTable from
		/// ToDataTable, which gives every MSSQL save its own table and keeps concurrent saves from
		/// sharing rows.
		/// </summary>
		private static Lazy<DataTable> LogTable =>
			new Lazy<DataTable>(Model.MSSQL.WorkflowServerLogs.ToDataTable);
	
		private static async Task SaveLogMessagesAsync(MSSQLProvider provider,
		    IEnumerable<LogEntry> messages)
		{
			var logTable = LogTable.Value;
			try
			{
				foreach (var m in messages)
				{
					// Column names must match those created by ToDataTable exactly, or the indexer
					// throws; each row gets a fresh Guid Id.
					var nr = logTable.NewRow();
					nr["Id"] = Guid.NewGuid();
					nr["Message"] = m.Message;
					nr["MessageTemplate"] = m.MessageTemplate;
					nr["Timestamp"] = m.Timestamp;
					nr["Exception"] = m.Exception;
					nr["PropertiesJson"] = m.PropertiesJson;
					nr["Level"] = m.Level;
					nr["RuntimeId"] = m.RuntimeId;
					logTable.Rows.Add(nr);
				}
				// Marks the added rows as Unchanged before they are streamed through the reader
				// below.
				logTable.AcceptChanges();
				// The bulk copy opens its own connection from the connection string, allows 60
				// seconds, and sets BatchSize to the entry count so all rows go in one batch;
				// Count() enumerates messages again here.
				using var copy = new Microsoft.Data.SqlClient.SqlBulkCopy(provider.ConnectionString,
					Microsoft.Data.SqlClient.SqlBulkCopyOptions.Default)
				{
					DestinationTableName = provider.WorkflowServerLogs().ObjectName,
					BulkCopyTimeout = 60,
					EnableStreaming = true,
					BatchSize = messages.Count()
				};
				// Maps every column to a destination column of the same name, so the server table
				// must use these names but may order its columns differently.
				foreach (DataColumn col in logTable.Columns)
				{
					var cm = new Microsoft.Data.SqlClient.SqlBulkCopyColumnMapping(col.ColumnName,
						col.ColumnName);
					copy.ColumnMappings.Add(cm);
				}
				await using var reader = new DataTableReader(logTable);
				await copy.WriteToServerAsync(reader).ConfigureAwait(false);
			}
			finally
			{
				// Runs even when the copy throws, leaving the table empty; since the table belongs
				// to this call only, this just drops its rows.
				logTable.Clear();
			}
		}
		
		/// <summary>
		/// Uses one command with parameters declared once and only their values replaced per entry,
		/// then runs one INSERT per entry with no transaction, so a failure partway leaves the
		/// earlier entries stored.
		/// </summary>
		private static async Task SaveLogMessagesAsync(MySQLProvider provider,
		    IEnumerable<LogEntry> messages)
		{
			// OpenConnection may hand back an already open connection, so it is opened only when
			// its state is not Open.
			await using var connection = provider.OpenConnection();
			if (connection.State != System.Data.ConnectionState.Open)
				await connection.OpenAsync().ConfigureAwait(false);
			await using var command = connection.CreateCommand();
			command.CommandText =
				$"INSERT INTO {provider.WorkflowServerLogs().ObjectName} (ID, MESSAGE, MESSAGETEMPLATE, " +
				"TIMESTAMP, EXCEPTION, PROPERTIESJSON, Level, RUNTIMEID) " +
				"VALUES (@id, @message, @messagetemplate, @timestamp, @exception, @propertiesjson, " +
				"@loglevel, @runtimeid)";
			command.CommandType = System.Data.CommandType.Text;
		
			// The Id column takes 16 raw bytes, which matches Guid.ToByteArray below.
			command.Parameters.Add("@id", MySqlConnector.MySqlDbType.Binary, 16);
			command.Parameters.Add("@message", MySqlConnector.MySqlDbType.TinyText);
			command.Parameters.Add("@messagetemplate", MySqlConnector.MySqlDbType.TinyText);
			command.Parameters.Add("@timestamp", MySqlConnector.MySqlDbType.DateTime);
			command.Parameters.Add("@exception", MySqlConnector.MySqlDbType.TinyText);
			command.Parameters.Add("@propertiesjson", MySqlConnector.MySqlDbType.Text);
			command.Parameters.Add("@loglevel", MySqlConnector.MySqlDbType.Int16);
			command.Parameters.Add("@runtimeid", MySqlConnector.MySqlDbType.Text);
		
			foreach (var message in messages)
			{
				command.Parameters["@id"].Value = Guid.NewGuid().ToByteArray();
				// Null strings are replaced with DBNull.Value because the driver sends SQL NULL
				// only for DBNull, not for a null reference.
				command.Parameters["@message"].Value = (object?)message.Message ?? DBNull.Value;
				command.Parameters["@messagetemplate"].Value = (object?)message.MessageTemplate ?? DBNull.Value;
				command.Parameters["@timestamp"].Value = (object?)message.Timestamp ?? DBNull.Value;
				command.Parameters["@exception"].Value = (object?)message.Exception ?? DBNull.Value;
				command.Parameters["@propertiesjson"].Value = (object?)message.PropertiesJson ?? DBNull.Value;
				// Level is sent as its integer value.
				command.Parameters["@loglevel"].Value = (object?)(int)message.Level ?? DBNull.Value;
				command.Parameters["@runtimeid"].Value = (object?)message.RuntimeId ?? DBNull.Value;
		
				// Executes once per entry, so n entries cost n round trips; with an empty sequence
				// nothing runs.
				await command.ExecuteNonQueryAsync().ConfigureAwait(false);
			}
		}
		
		/// <summary>
		/// Inserts every entry in a single statement: each column travels as an array and unnest
		/// zips them row-wise, so with three entries each array has three elements and row i takes
		/// element i of every array.
		/// </summary>
		private static async Task SaveLogMessagesAsync(PostgreSQLProvider provider,
		    IEnumerable<LogEntry> messages)
		{
			await using var connection = provider.OpenConnection();
			if (connection.State != System.Data.ConnectionState.Open)
				await connection.OpenAsync().ConfigureAwait(false);
			await using var command = connection.CreateCommand();
			// Column names come from WorkflowServerLogsEntity property names and are double-quoted
			// so PostgreSQL keeps their mixed case instead of folding them to lower case.
			command.CommandText =
				$"INSERT INTO {provider.WorkflowServerLogs().ObjectName} (\"{nameof(Model.Entity.WorkflowServerLogsEntity.Id)}\", \"{nameof(Model.Entity.WorkflowServerLogsEntity.Message)}\", \"{nameof(Model.Entity.WorkflowServerLogsEntity.MessageTemplate)}\", " +
				$"\"{nameof(Model.Entity.WorkflowServerLogsEntity.Timestamp)}\", \"{nameof(Model.Entity.WorkflowServerLogsEntity.Exception)}\", \"{nameof(Model.Entity.WorkflowServerLogsEntity.PropertiesJson)}\", \"{nameof(Model.Entity.WorkflowServerLogsEntity.Level)}\", " +
				$"\"{nameof(Model.Entity.WorkflowServerLogsEntity.RuntimeId)}\") " +
				"SELECT * FROM unnest(@id, @message, @messagetemplate, @timestamp, @exception, @propertiesjson, @loglevel, @runtimeid)";
			command.CommandType = CommandType.Text;

			// Combining Array with an element type makes Npgsql send a typed array, which unnest
			// needs to expand into rows of the right column types.
			command.Parameters.Add("@id", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Uuid);
			command.Parameters.Add("@message", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Text);
			command.Parameters.Add("@messagetemplate", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Text);
			command.Parameters.Add("@timestamp", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Timestamp);
			command.Parameters.Add("@exception", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Text);
			command.Parameters.Add("@propertiesjson", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Text);
			command.Parameters.Add("@loglevel", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Integer);
			command.Parameters.Add("@runtimeid", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Text);

			// One Guid per entry, generated by selecting over messages so this array has the same
			// length as the others.
			command.Parameters["@id"].Value = messages.Select(_ => Guid.NewGuid()).ToArray();
			command.Parameters["@message"].Value = messages.Select(m => m.Message).ToArray();
			command.Parameters["@messagetemplate"].Value = messages.Select(m => m.MessageTemplate).ToArray();
			command.Parameters["@timestamp"].Value = messages.Select(m => m.Timestamp).ToArray();
			command.Parameters["@exception"].Value = messages.Select(m => m.Exception).ToArray();
			command.Parameters["@propertiesjson"].Value = messages.Select(m => m.PropertiesJson).ToArray();
			// Level is cast to int to fit the integer array.
			command.Parameters["@loglevel"].Value = messages.Select(m => (int)m.Level).ToArray();
			command.Parameters["@runtimeid"].Value = messages.Select(m => m.RuntimeId).ToArray();

			// With no entries every array is empty, so unnest yields no rows and the statement
			// inserts nothing.
			await command.ExecuteNonQueryAsync().ConfigureAwait(false);
		}
		
		/// <summary>
		/// Array binding sends all entries in one execution: ArrayBindCount is the entry count, and
		/// every parameter value must be an array of exactly that length.
		/// </summary>
		private static async Task SaveLogMessagesAsync(OracleProvider provider,
		    IEnumerable<LogEntry> messages)
		{
			await using var connection = provider.OpenConnection();
			if (connection.State != ConnectionState.Open)
				await connection.OpenAsync().ConfigureAwait(false);
			await using var command = connection.CreateCommand();
			command.CommandText =
				$"INSERT INTO {provider.WorkflowServerLogs().ObjectName} (ID, MESSAGE, MESSAGETEMPLATE, " +
				$"TIMESTAMP, EXCEPTION, PROPERTIESJSON, LOGLEVEL, RUNTIMEID) " +
				$"VALUES (:id, :message, :messagetemplate, :timestamp, :exception, :propertiesjson, " +
				$":loglevel, :runtimeid)";
			command.CommandType = CommandType.Text;
			// BindByName matches the :names in the SQL to parameters by name rather than by their
			// order in the collection.
			command.BindByName = true;
			command.ArrayBindCount = messages.Count();

			// Enumerable.Range over the entry count yields one 16-byte Guid per entry for the RAW
			// Id column.
			command.Parameters.Add(new Oracle.ManagedDataAccess.Client.OracleParameter(":id",
				Oracle.ManagedDataAccess.Client.OracleDbType.Raw,
				Enumerable.Range(0, messages.Count()).Select(_ => Guid.NewGuid().ToByteArray()).ToArray(),
				ParameterDirection.Input));
			command.Parameters.Add(new Oracle.ManagedDataAccess.Client.OracleParameter(":message",
				Oracle.ManagedDataAccess.Client.OracleDbType.NClob,
				messages.Select(m => m.Message).ToArray(),
				ParameterDirection.Input));
			command.Parameters.Add(new Oracle.ManagedDataAccess.Client.OracleParameter(":messagetemplate",
				Oracle.ManagedDataAccess.Client.OracleDbType.NClob,
				messages.Select(m => m.MessageTemplate).ToArray(),
				ParameterDirection.Input));
			// OracleDbType.Date binds as Oracle DATE, which stores no fractional seconds.
			command.Parameters.Add(new Oracle.ManagedDataAccess.Client.OracleParameter(":timestamp",
				Oracle.ManagedDataAccess.Client.OracleDbType.Date,
				messages.Select(m => m.Timestamp).ToArray(),
				ParameterDirection.Input));
			command.Parameters.Add(new Oracle.ManagedDataAccess.Client.OracleParameter(":exception",
				Oracle.ManagedDataAccess.Client.OracleDbType.NClob,
				messages.Select(m => m.Exception).ToArray(),
				ParameterDirection.Input));
			command.Parameters.Add(new Oracle.ManagedDataAccess.Client.OracleParameter(":propertiesjson",
				Oracle.ManagedDataAccess.Client.OracleDbType.NClob,
				messages.Select(m => m.PropertiesJson).ToArray(),
				ParameterDirection.Input));
			// Level is cast to short to match Int16; this table names the column LOGLEVEL.
			command.Parameters.Add(new Oracle.ManagedDataAccess.Client.OracleParameter(":loglevel",
				Oracle.ManagedDataAccess.Client.OracleDbType.Int16,
				messages.Select(m => (short)m.Level).ToArray(),
				ParameterDirection.Input));
			command.Parameters.Add(new Oracle.ManagedDataAccess.Client.OracleParameter(":runtimeid",
				Oracle.ManagedDataAccess.Client.OracleDbType.NVarchar2,
				messages.Select(m => m.RuntimeId).ToArray(),
				ParameterDirection.Input));

			await command.ExecuteNonQueryAsync().ConfigureAwait(false);
		}
		
		/// <summary>
		/// Maps each entry to a WorkflowServerLogs document with a new Guid Id and inserts them
		/// with one InsertManyAsync call into the collection named WorkflowServerLogs.
		/// </summary>
		private static async Task SaveLogMessagesAsync(MongoDBProvider provider,
		    IEnumerable<LogEntry> messages)
		{
			await provider.Store.GetCollection<Model.MongoDB.WorkflowServerLogs>("WorkflowServerLogs").InsertManyAsync(messages.Select(x =>
				new Model.MongoDB.WorkflowServerLogs
				{
					Id = Guid.NewGuid(),
					Exception = x.Exception,
					Level = x.Level,
					Message = x.Message,
					MessageTemplate = x.MessageTemplate,
					PropertiesJson = x.PropertiesJson,
					RuntimeId = x.RuntimeId,
					Timestamp = x.Timestamp
				})).ConfigureAwait(false);
		}

	    /// <summary>
	    /// Returns one page of log entries for the request's filter, sort and paging, using the
	    /// reader for the concrete provider type.
	    /// </summary>
	    public static Task<Model.LogEntriesPage> GetMessagesAsync(WorkflowRuntime wfruntime,
		    TableRequest request)
	    {
		    switch (wfruntime.PersistenceProvider)
		    {
			    case MSSQLProvider msSqlProvider:
				    return GetMessagesAsync(msSqlProvider, request);
			    case MySQLProvider mySqlProvider:
				    return GetMessagesAsync(mySqlProvider, request);
			    case PostgreSQLProvider postgresqlProvider:
				    return GetMessagesAsync(postgresqlProvider, request);
			    case OracleProvider oracleProvider:
				    return GetMessagesAsync(oracleProvider, request);
			    case MongoDBProvider mongoDBProvider:
				    return GetMessagesAsync(mongoDBProvider, request);
			    default:
				    throw new Exception("This provider is unsupported!");
		    }
	    }

	    /// <summary>
	    /// Counts matching rows first and loads the page only when the count is positive, so
	    /// Entries stays as LogEntriesPage initialized it when nothing matches; both queries share
	    /// one connection that is disposed on return.
	    /// </summary>
	    private static async Task<Model.LogEntriesPage> GetMessagesAsync(MSSQLProvider provider,
		    TableRequest request)
	    {
		    var result = new Model.LogEntriesPage();
		    await using var connection = provider.OpenConnection();
		    var entries = await provider.WorkflowServerLogs().GetCountLogsAsync(connection, request)
			    .ConfigureAwait(false);
		    if (entries > 0)
			    result.Entries = (await provider.WorkflowServerLogs().GetLogsAsync(connection, request)
				    .ConfigureAwait(false)).Select(x => new LogEntry
			    {
				    Timestamp = x.Timestamp,
				    Exception = x.Exception,
				    Message = x.Message,
				    MessageTemplate = x.MessageTemplate,
				    PropertiesJson = x.PropertiesJson,
				    Level = x.Level,
				    RuntimeId = x.RuntimeId
			    }).ToList();
		    // Ceiling division: 45 entries with PageSize 20 give (45 + 19) / 20 = 3 pages, and 0
		    // entries give 0; PageSize must be positive or this throws DivideByZeroException.
		    result.PagesCount = (entries + request.PageSize - 1) / request.PageSize;
		    return result;
	    }
		
		/// <summary>
		/// Same count-then-page sequence as the MSSQL reader, using the MySQL table helper and one
		/// connection for both queries.
		/// </summary>
		private static async Task<Model.LogEntriesPage> GetMessagesAsync(MySQLProvider provider,
		    TableRequest request)
	    {
		    var result = new Model.LogEntriesPage();
		    await using var connection = provider.OpenConnection();
		    var entries = await provider.WorkflowServerLogs().GetCountLogsAsync(connection, request)
			    .ConfigureAwait(false);
		    if (entries > 0)
			    result.Entries = (await provider.WorkflowServerLogs().GetLogsAsync(connection, request)
				    .ConfigureAwait(false)).Select(x => new LogEntry
			    {
				    Timestamp = x.Timestamp,
				    Exception = x.Exception,
				    Message = x.Message,
				    MessageTemplate = x.MessageTemplate,
				    PropertiesJson = x.PropertiesJson,
				    Level = x.Level,
				    RuntimeId = x.RuntimeId
			    }).ToList();
		    result.PagesCount = (entries + request.PageSize - 1) / request.PageSize;
		    return result;
	    }
		
		/// <summary>
		/// Same count-then-page sequence, through the PostgreSQL table helper; timestamps are
		/// copied unchanged.
		/// </summary>
		private static async Task<Model.LogEntriesPage> GetMessagesAsync(PostgreSQLProvider provider,
		    TableRequest request)
	    {
		    var result = new Model.LogEntriesPage();
		    await using var connection = provider.OpenConnection();
		    var entries = await provider.WorkflowServerLogs().GetCountLogsAsync(connection, request)
			    .ConfigureAwait(false);
		    if (entries > 0)
			    result.Entries = (await provider.WorkflowServerLogs().GetLogsAsync(connection, request)
				    .ConfigureAwait(false)).Select(x => new LogEntry
			    {
				    Timestamp = x.Timestamp,
				    Exception = x.Exception,
				    Message = x.Message,
				    MessageTemplate = x.MessageTemplate,
				    PropertiesJson = x.PropertiesJson,
				    Level = x.Level,
				    RuntimeId = x.RuntimeId
			    }).ToList();
		    result.PagesCount = (entries + request.PageSize - 1) / request.PageSize;
		    return result;
	    }

	    /// <summary>
	    /// Same count-then-page sequence, through the Oracle table helper on a single connection.
	    /// </summary>
	    private static async Task<Model.LogEntriesPage> GetMessagesAsync(OracleProvider provider,
		    TableRequest request)
	    {
		    var result = new Model.LogEntriesPage();
		    await using var connection = provider.OpenConnection();
		    var entries = await provider.WorkflowServerLogs().GetCountLogsAsync(connection, request)
			    .ConfigureAwait(false);
		    if (entries > 0)
			    result.Entries = (await provider.WorkflowServerLogs().GetLogsAsync(connection, request)
				    .ConfigureAwait(false)).Select(x => new LogEntry
			    {
				    Timestamp = x.Timestamp,
				    Exception = x.Exception,
				    Message = x.Message,
				    MessageTemplate = x.MessageTemplate,
				    PropertiesJson = x.PropertiesJson,
				    Level = x.Level,
				    RuntimeId = x.RuntimeId
			    }).ToList();
		    result.PagesCount = (entries + request.PageSize - 1) / request.PageSize;
		    return result;
	    }

	    /// <summary>
	    /// Runs synchronously on the Mongo LINQ provider and wraps the finished page in
	    /// Task.FromResult, so callers still await it like the SQL readers.
	    /// </summary>
	    private static Task<Model.LogEntriesPage> GetMessagesAsync(MongoDBProvider provider,
		    TableRequest request)
	    {
		    var result = new Model.LogEntriesPage();
		    var query = provider.Store.GetCollection<Model.MongoDB.WorkflowServerLogs>("WorkflowServerLogs").AsQueryable();
		    query = LogApplyFilter(query, request.Filter);
		    // Count executes the filtered query on the server; sorting and paging are applied only
		    // when it is positive.
		    var entries = query.Count();
		    if (entries > 0)
		    {
			    // Only Timestamp and Type (which sorts by Level) are supported, each ascending or
			    // descending; any other column or direction throws ArgumentOutOfRangeException.
			    query = request.Sort.Column switch
			    {
				    SortColumns.Timestamp => request.Sort.Direction switch
				    {
					    SortDirections.Asc => query.OrderBy(x => x.Timestamp),
					    SortDirections.Desc => query.OrderByDescending(x => x.Timestamp),
					    _ => throw new ArgumentOutOfRangeException()
				    },
				    SortColumns.Type => request.Sort.Direction switch
				    {
					    SortDirections.Asc => query.OrderBy(x => x.Level),
					    SortDirections.Desc => query.OrderByDescending(x => x.Level),
					    _ => throw new ArgumentOutOfRangeException()
				    },
				    _ => throw new ArgumentOutOfRangeException()
			    };
			    // PageIndex is 1-based: PageIndex 1 skips nothing, and PageIndex 3 with PageSize
			    // 20 skips 40 and takes 20; ToList runs the query before the projection, which
			    // then happens in memory.
			    result.Entries = query.Skip(request.PageSize * (request.PageIndex - 1))
				    .Take(request.PageSize).ToList().Select(x => new LogEntry
				    {
					    Timestamp = x.Timestamp.ToLocalTime(),
					    Exception = x.Exception,
					    Message = x.Message,
					    MessageTemplate = x.MessageTemplate,
					    PropertiesJson = x.PropertiesJson,
					    Level = x.Level,
					    RuntimeId = x.RuntimeId
				    }).ToList();
			    // Set only inside this branch, so with no matches PagesCount keeps its initial
			    // value, and unlike the SQL readers, timestamps here are converted with
			    // ToLocalTime.
			    result.PagesCount = (entries + request.PageSize - 1) / request.PageSize;
		    }
		    return Task.FromResult(result);
	    }
    }
}
