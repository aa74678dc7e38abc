/*
 * Maps the workflowserverprocesslogs table to WorkflowProcessLogsEntity rows and queries it one
 * process at a time, through the base class's SelectAsync and ExecuteCommandNonQueryAsync. Every
 * method works on a MySqlConnection supplied by the caller. Process ids are sent as the Guid's
 * byte array to match the Binary ProcessId column. A process log can be read forward or backward
 * from a point in time, and old rows are purged by creation date.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MySqlConnector;
using RenvoVio.Workflow.MySQL;
using RenvoVio.WorkflowServer.Model.Entity;

namespace RenvoVio.WorkflowServer.Model.MySQL
{
	public class WorkflowProcessLogs : DbObject<WorkflowProcessLogsEntity>
	{
		public WorkflowProcessLogs(int commandTimeout) : base("workflowserverprocesslogs", commandTimeout)
		{
			// These columns, with their MySQL types, are the ones the base class knows for this
			// table, and Id is the only key.
			DBColumns.AddRange(new[]
				{
					new ColumnInfo{Name = "Id", Type = MySqlDbType.Binary, IsKey = true},
					new ColumnInfo{Name = "ProcessId", Type = MySqlDbType.Binary},
					new ColumnInfo{Name = "CreatedOn", Type = MySqlDbType.DateTime},
					new ColumnInfo{Name = "Timestamp", Type = MySqlDbType.DateTime},
					new ColumnInfo{Name = "SchemeCode", Type = MySqlDbType.Text},
					new ColumnInfo{Name = "Message", Type = MySqlDbType.Text},
					new ColumnInfo{Name = "Properties", Type = MySqlDbType.Text},
					new ColumnInfo{Name = "Exception", Type = MySqlDbType.Text},
					new ColumnInfo{Name = "TenantId", Type = MySqlDbType.Text}
				}
			);
		}

		/// <summary>
		/// Returns every log row of one process in no defined order, because the query has no ORDER
		/// BY.
		/// </summary>
		public async Task<WorkflowProcessLogsEntity[]> GetAsync(MySqlConnection connection, Guid processId)
		{

			var parameters = new List<MySqlParameter>
			{
				new MySqlParameter("processId", MySqlDbType.Binary) {Value = processId.ToByteArray()}
			};

			string commandText = $"SELECT * from `{DbTableName}` where `ProcessId` = @processId";
			return await SelectAsync(connection, commandText, parameters.ToArray()).ConfigureAwait(false);
		}
		
		/// <summary>
		/// Keeps rows created strictly after time and returns them newest first. A default DateTime
		/// drops the time condition and a count of 0 drops the LIMIT, so (processId, default, 0)
		/// returns the whole log newest first, and count 50 returns the 50 newest.
		/// </summary>
		public async Task<WorkflowProcessLogsEntity[]> GetLastAsync(MySqlConnection connection, Guid processId, DateTime time, int count)
		{
			var parameters = new List<MySqlParameter>();
			var commandText = $"SELECT * from {DbTableName} where `ProcessId` = @processid";
			
			if (time != default(DateTime))
			{
				commandText += " and `CreatedOn` > @time"; 
				parameters.Add(new MySqlParameter("time", MySqlDbType.DateTime) { Value = time });
			}

			commandText += " ORDER BY `CreatedOn` DESC";

			if (count != 0)
			{
				commandText += " LIMIT @count";
				parameters.Add(new MySqlParameter("count", MySqlDbType.Int32) { Value = count });
			}

			// Parameters bind by name, so processId can be added after the optional ones.
			parameters.Add(new MySqlParameter("processId", MySqlDbType.Binary) { Value = processId.ToByteArray() });

			return await SelectAsync(connection, commandText, parameters.ToArray()).ConfigureAwait(false);
		}

		/// <summary>
		/// Works like GetLastAsync but keeps rows created strictly before time, still newest first,
		/// so a LIMIT keeps the rows closest to time.
		/// </summary>
		public async Task<WorkflowProcessLogsEntity[]> GetEarlyAsync(MySqlConnection connection, Guid processId, DateTime time, int count)
		{
			var parameters = new List<MySqlParameter>();
			var commandText = $"SELECT * from {DbTableName} where `ProcessId` = @processid";

			if (time != default(DateTime))
			{
				commandText += " and `CreatedOn` < @time"; 
				parameters.Add(new MySqlParameter("time", MySqlDbType.DateTime) { Value = time });
			}

			commandText += " ORDER BY `CreatedOn` DESC";

			if (count != 0)
			{
				commandText += " LIMIT @count";
				parameters.Add(new MySqlParameter("count", MySqlDbType.Int32) { Value = count });
			}

			parameters.Add(new MySqlParameter("processId", MySqlDbType.Binary) { Value = processId.ToByteArray() });

			return await SelectAsync(connection, commandText, parameters.ToArray()).ConfigureAwait(false);
		}

		/// <summary>
		/// Deletes rows whose CreatedOn is earlier than date, so a row created exactly at date
		/// stays. Passing a transaction lets the purge run inside the caller's transaction.
		/// </summary>
		public async Task<int> DeleteOldEntriesAsync(MySqlConnection connection,DateTime date, MySqlTransaction transaction = null)
		{
			MySqlParameter parameter = new MySqlParameter("date", MySqlDbType.DateTime) { Value = date };
			return await ExecuteCommandNonQueryAsync(
				connection,
				$"DELETE FROM {DbTableName} WHERE `CreatedOn` < @date",
				transaction,
				parameter
			).ConfigureAwait(false);
		}
	}
}
