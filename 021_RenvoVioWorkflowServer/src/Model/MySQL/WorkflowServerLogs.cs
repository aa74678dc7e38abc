/*
 * Maps the workflowserverlogs table and serves a filtered, sorted, paged log view, its total count
 * and a purge by Timestamp. GetLogsAsync and GetCountLogsAsync both call BuildFilter, so a page
 * and its count come from the same WHERE clause. BuildFilter turns each set field of the
 * TableFilter into a condition plus a named parameter, and joins the conditions with WHERE and
 * then AND.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MySqlConnector;
using RenvoVio.Workflow.MySQL;
using RenvoVio.WorkflowServer.Logging;
using RenvoVio.WorkflowServer.Model.Entity;

namespace RenvoVio.WorkflowServer.Model.MySQL
{
	public  class WorkflowServerLogs : DbObject<WorkflowServerLogsEntity>
	{
		public WorkflowServerLogs(int commandTimeout) : base("workflowserverlogs", commandTimeout)
		{
			// Id and Timestamp are both marked as key columns here.
			DBColumns.AddRange(new[]
				{
					new ColumnInfo{Name = "Id", Type = MySqlDbType.Binary, IsKey = true},
					new ColumnInfo{Name = "Timestamp", Type = MySqlDbType.DateTime, IsKey = true},
					new ColumnInfo{Name = "Exception", Type = MySqlDbType.Text},
					new ColumnInfo{Name = "Message", Type = MySqlDbType.Text},
					new ColumnInfo{Name = "MessageTemplate", Type = MySqlDbType.Text},
					new ColumnInfo{Name = "PropertiesJson", Type = MySqlDbType.Text},
					new ColumnInfo{Name = "Level", Type = MySqlDbType.Byte},
					new ColumnInfo{Name = "RuntimeId", Type = MySqlDbType.VarString, Size = 450}
				}
			);
		}

		public async Task<int> DeleteOldEntriesAsync(MySqlConnection connection, DateTime date, MySqlTransaction transaction = null)
		{
			MySqlParameter parameter = new MySqlParameter("date", MySqlDbType.DateTime) { Value = date };
			return await ExecuteCommandNonQueryAsync(
				connection,
				$@"DELETE FROM {DbTableName} WHERE `Timestamp` < @date",
				transaction,
				parameter
			).ConfigureAwait(false);
		}

		public async Task<WorkflowServerLogsEntity[]> GetLogsAsync(MySqlConnection connection, TableRequest request)
		{
			var (filter, parameters) = BuildFilter(request.Filter);
			// Any direction other than Asc sorts descending.
			var direction = request.Sort.Direction == SortDirections.Asc ? "ASC" : "DESC";
			// Only Timestamp and Type can be sorted on, and Type sorts by the Level column. Any
			// other column value throws ArgumentOutOfRangeException.
			var sortField = request.Sort.Column switch
			{
				SortColumns.Timestamp => "`Timestamp`",
				SortColumns.Type => "`Level`",
				_ => throw new ArgumentOutOfRangeException()
			};

			// The sort field and direction are written into the SQL text from the fixed choices
			// above. Offset and page size are passed as parameters.
			var sql = $@"SELECT * from `{DbTableName}` {filter} ORDER BY {sortField} {direction} LIMIT @Offset, @PageSize";

			// PageIndex counts from 1: PageSize 20 and PageIndex 3 give an offset of 20 * 2 = 40,
			// which returns rows 41 to 60.
			parameters.Add(new MySqlParameter("Offset", MySqlDbType.Int32) { Value = request.PageSize * (request.PageIndex - 1) });
			parameters.Add(new MySqlParameter("PageSize", MySqlDbType.Int32) { Value = request.PageSize });

			return await SelectAsync(
				connection,
				sql,
				parameters.ToArray()
			).ConfigureAwait(false);
		}

		/// <summary>
		/// Counts the rows that match the same filter as GetLogsAsync, ignoring sort and paging. It
		/// runs its own command and opens the connection first if it is not already open.
		/// </summary>
		public async Task<int> GetCountLogsAsync(
			MySqlConnection connection,
			TableRequest request)
		{
			var (filter, parameters) = BuildFilter(request.Filter);
			var commandText = $"SELECT COUNT(*) FROM `{DbTableName}` {filter}";

			if (connection.State != ConnectionState.Open)
			{
				await connection.OpenAsync().ConfigureAwait(false);
			}

			using var command = new MySqlCommand(commandText, connection);

			if (parameters.Count > 0)
			{
				command.Parameters.AddRange(parameters.ToArray());
			}

			// ExecuteScalarAsync returns COUNT(*) as an object, which is converted to int here.
			return Convert.ToInt32(await command.ExecuteScalarAsync().ConfigureAwait(false));
		}

		/// <summary>
		/// Returns a SQL fragment that starts with a space, or an empty string when no field is
		/// set, together with the parameters that fragment uses.
		/// </summary>
		private static (string, List<MySqlParameter>) BuildFilter(TableFilter filter)
		{
			var parameters = new List<MySqlParameter>();
			var sb = new StringBuilder();

			var isFirst = true;
			// The first condition gets WHERE and each later one gets AND. isFirst is captured by
			// this local function, so every condition must take its keyword from GetKeyword.
			string GetKeyword()
			{
				if (isFirst)
				{
					isFirst = false;
					return "WHERE";
				}

				return "AND";
			}

			// A null, empty or whitespace-only text field adds no condition.
			if (!string.IsNullOrWhiteSpace(filter.RuntimeId))
			{
				sb.Append($@" {GetKeyword()} `RuntimeId` = @RuntimeId");
				parameters.Add(new MySqlParameter("RuntimeId", MySqlDbType.VarString) { Value = filter.RuntimeId });
			}

			if (!string.IsNullOrWhiteSpace(filter.MessageText))
			{
				// Message and Exception match as substrings, because the value is wrapped in % on
				// the server.
				sb.Append($@" {GetKeyword()} `Message` LIKE CONCAT('%', @Message, '%')");
				parameters.Add(new MySqlParameter("Message", MySqlDbType.VarString) { Value = filter.MessageText });
			}

			if (!string.IsNullOrWhiteSpace(filter.ExceptionText))
			{
				sb.Append($@" {GetKeyword()} `Exception` LIKE CONCAT('%', @Exception, '%')");
				parameters.Add(new MySqlParameter("Exception", MySqlDbType.VarString) { Value = filter.ExceptionText });
			}

			if (filter.From.HasValue)
			{
				// From and To are both inclusive bounds on Timestamp.
				sb.Append($@" {GetKeyword()} `Timestamp` >= @DateFrom");
				parameters.Add(new MySqlParameter("DateFrom", MySqlDbType.DateTime) { Value = filter.From.Value });
			}

			if (filter.To.HasValue)
			{
				sb.Append($@" {GetKeyword()} `Timestamp` <= @DateTo");
				parameters.Add(new MySqlParameter("DateTo", MySqlDbType.DateTime) { Value = filter.To.Value });
			}

			// Only keys whose flag is true go into the IN list, written as integers directly in
			// the SQL; for example, true flags for levels 2 and 4 give `Level` IN (2,4). When no
			// flag is true, no level condition is added.
			if (filter.Levels.Any(f => f.Value))
			{
				sb.Append(
					$@" {GetKeyword()} `Level` IN ({string.Join(",", filter.Levels.Where(kvp => kvp.Value).Select(kvp => (int)kvp.Key))})"
				);
			}

			return (sb.ToString(), parameters);
		}
	}
}
