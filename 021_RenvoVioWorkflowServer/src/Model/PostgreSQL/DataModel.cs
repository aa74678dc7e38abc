/*
 * Maps four PostgreSQL tables onto DbObject subclasses and adds query helpers for process logs and
 * server logs. Each constructor passes the schema, table name and command timeout to the base
 * class, then registers the table's columns in DBColumns. Queries build SQL by joining the base's
 * ObjectName with literal clauses and pass values as NpgsqlParameter objects. Server-log paging
 * and counting both call BuildFilter, so a page and its total count use the same WHERE clause.
 */
using NpgsqlTypes;
using RenvoVio.WorkflowServer.Logging;
using RenvoVio.WorkflowServer.Model.Entity;
using RenvoVio.Workflow.PostgreSQL;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Npgsql;
namespace RenvoVio.WorkflowServer.Model.PostgreSQL
{
	public class WorkflowProcessLogs : DbObject<WorkflowProcessLogsEntity>
	{
		public WorkflowProcessLogs(string schemaName, int commandTimeout) : base(schemaName, "WorkflowServerProcessLogs", commandTimeout)
		{
			// The names registered here must match the quoted identifiers used in the hand-written
			// queries below, such as "ProcessId" and "CreatedOn", because PostgreSQL treats quoted
			// names as case-sensitive.
			DBColumns.AddRange(new ColumnInfo[]
			{
				new ColumnInfo
				{
				    Name = "Id",
				    Type = NpgsqlDbType.Uuid,
				    IsKey = true
				},
				new ColumnInfo
				{
				    Name = "ProcessId",
				    Type = NpgsqlDbType.Uuid
				},
				new ColumnInfo
				{
				    Name = "CreatedOn",
				    Type = NpgsqlDbType.Timestamp
				},
				new ColumnInfo
				{
				    Name = "Timestamp",
				    Type = NpgsqlDbType.Timestamp
				},
				new ColumnInfo
				{
				    Name = "SchemeCode",
				    Type = NpgsqlDbType.Text
				},
				new ColumnInfo
				{
				    Name = "Message",
				    Type = NpgsqlDbType.Text
				},
				new ColumnInfo
				{
				    Name = "Properties",
				    Type = NpgsqlDbType.Text
				},
				new ColumnInfo
				{
				    Name = "Exception",
				    Type = NpgsqlDbType.Text
				},
				new ColumnInfo
				{
				    Name = "TenantId",
				    Type = NpgsqlDbType.Text
				}
			});
		}

		public async Task<WorkflowProcessLogsEntity[]> GetAsync(NpgsqlConnection connection, Guid processId)
		{
			List<NpgsqlParameter> list = new List<NpgsqlParameter>();
			// Only the table name is concatenated; the process id is bound as a Uuid parameter.
			string commandText = "SELECT * FROM " + ObjectName + " WHERE \"ProcessId\" = @processId";
			list.Add(new NpgsqlParameter("processId", NpgsqlDbType.Uuid)
			{
				Value = processId
			});
			return await SelectAsync(connection, commandText, list.ToArray()).ConfigureAwait(false);
		}

		public async Task<WorkflowProcessLogsEntity[]> GetLastAsync(NpgsqlConnection connection, Guid processId, DateTime time, int count)
		{
			List<NpgsqlParameter> list = new List<NpgsqlParameter>();
			string text = "SELECT * FROM " + ObjectName + " WHERE \"ProcessId\" = @processId";
			// A default DateTime means no lower bound, so every entry for the process is eligible;
			// any other value keeps only entries created strictly after it.
			if (time != default(DateTime))
			{
				text += " AND \"CreatedOn\" > @time";
				list.Add(new NpgsqlParameter("time", NpgsqlDbType.Timestamp)
				{
					Value = time
				});
			}
			text += " ORDER BY \"CreatedOn\" DESC";
			// A count of 0 adds no LIMIT and returns all matching rows, newest first; for example,
			// count 10 returns the ten newest rows.
			if (count != 0)
			{
				text += " LIMIT @count";
				list.Add(new NpgsqlParameter("count", NpgsqlDbType.Integer)
				{
					Value = count
				});
			}
			// The parameter is added last, but Npgsql binds named parameters by name, so the order
			// of the list does not have to match the SQL.
			list.Add(new NpgsqlParameter("processId", NpgsqlDbType.Uuid)
			{
				Value = processId
			});
			return await SelectAsync(connection, text, list.ToArray()).ConfigureAwait(false);
		}

		public async Task<WorkflowProcessLogsEntity[]> GetEarlyAsync(NpgsqlConnection connection, Guid processId, DateTime time, int count)
		{
			List<NpgsqlParameter> list = new List<NpgsqlParameter>();
			// Unlike GetLastAsync, the time bound and LIMIT are always applied. Ordering is newest
			// first, so the result is the count entries created just before time. A count of 0
			// produces LIMIT 0 and returns no rows.
			string commandText = "SELECT * FROM " + ObjectName + " WHERE \"ProcessId\" = @processId AND \"CreatedOn\" < @time ORDER BY \"CreatedOn\" DESC LIMIT @count";
			list.Add(new NpgsqlParameter("processId", NpgsqlDbType.Uuid)
			{
				Value = processId
			});
			list.Add(new NpgsqlParameter("time", NpgsqlDbType.Timestamp)
			{
				Value = time
			});
			list.Add(new NpgsqlParameter("count", NpgsqlDbType.Integer)
			{
				Value = count
			});
			return await SelectAsync(connection, commandText, list.ToArray()).ConfigureAwait(false);
		}

		/// <summary>
		/// Removes process log rows with CreatedOn strictly before date, using the optional
		/// transaction if one is given, and returns the base command's integer result.
		/// </summary>
		public Task<int> DeleteOldEntriesAsync(NpgsqlConnection connection, DateTime date, NpgsqlTransaction transaction = null)
		{
			NpgsqlParameter item = new NpgsqlParameter("date", NpgsqlDbType.Timestamp)
			{
				Value = date
			};
			return ExecuteCommandNonQueryAsync(connection, string.Format("DELETE FROM {0} WHERE \"CreatedOn\" < @date", ObjectName), transaction, new NpgsqlParameter[]
			{
				item
			});
		}
	}
	public class WorkflowServerLogs : DbObject<WorkflowServerLogsEntity>
	{
		public WorkflowServerLogs(string schemaName, int commandTimeout) : base(schemaName, "WorkflowServerLogs", commandTimeout)
		{
			DBColumns.AddRange(new ColumnInfo[]
			{
				new ColumnInfo
				{
				    Name = "Id",
				    Type = NpgsqlDbType.Uuid,
				    IsKey = true
				},
				new ColumnInfo
				{
				    Name = "Timestamp",
				    Type = NpgsqlDbType.Timestamp
				},
				new ColumnInfo
				{
				    Name = "Exception",
				    Type = NpgsqlDbType.Text
				},
				new ColumnInfo
				{
				    Name = "Message",
				    Type = NpgsqlDbType.Text
				},
				new ColumnInfo
				{
				    Name = "MessageTemplate",
				    Type = NpgsqlDbType.Text
				},
				new ColumnInfo
				{
				    Name = "PropertiesJson",
				    Type = NpgsqlDbType.Text
				},
				new ColumnInfo
				{
				    Name = "Level",
				    Type = NpgsqlDbType.Smallint
				},
				new ColumnInfo
				{
				    Name = "RuntimeId"
				}
			});
		}

		/// <summary>
		/// Same pruning as in the process-log table, but this table is aged by its "Timestamp"
		/// column because it has no CreatedOn column.
		/// </summary>
		public Task<int> DeleteOldEntriesAsync(NpgsqlConnection connection, DateTime date, NpgsqlTransaction transaction = null)
		{
			NpgsqlParameter item = new NpgsqlParameter("date", NpgsqlDbType.Timestamp)
			{
				Value = date
			};
			return ExecuteCommandNonQueryAsync(connection, string.Format("DELETE FROM {0} WHERE \"Timestamp\" < @date", ObjectName), transaction, new NpgsqlParameter[]
			{
				item
			});
		}

		public async Task<WorkflowServerLogsEntity[]> GetLogsAsync(NpgsqlConnection connection, TableRequest request)
		{
			var (text, list) = BuildFilter(request.Filter);
			// Any direction other than Asc falls back to DESC.
			string text2 = (request.Sort.Direction == SortDirections.Asc) ? "ASC" : "DESC";
			string text3;
			// ORDER BY cannot use a parameter, so the column comes from this fixed switch and no
			// caller text reaches the SQL here; a sort column not handled below throws.
			switch (request.Sort.Column)
			{
				case SortColumns.Timestamp:
					text3 = "\"Timestamp\"";
					break;
				case SortColumns.Type:
					text3 = "\"Level\"";
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
			string text4 = $"SELECT * from {ObjectName} {text} ORDER BY {text3} {text2} LIMIT @PageSize OFFSET @Offset";
			// PageIndex is treated as 1-based: with PageSize 20 and PageIndex 3, the offset is 20
			// × 2 = 40, which returns rows 41–60.
			list.Add(new NpgsqlParameter("Offset", NpgsqlDbType.Integer)
			{
				Value = request.PageSize * (request.PageIndex - 1)
			});
			list.Add(new NpgsqlParameter("PageSize", NpgsqlDbType.Integer)
			{
				Value = request.PageSize
			});
			return await SelectAsync(connection, text4, list.ToArray()).ConfigureAwait(false);
		}

		public async Task<int> GetCountLogsAsync(NpgsqlConnection connection, TableRequest request)
		{
			var tuple = BuildFilter(request.Filter);
			string filter = tuple.Item1;
			List<NpgsqlParameter> parameters = tuple.Item2;
			string commandText = "SELECT COUNT(*) FROM " + ObjectName + " " + filter;
			// This method runs its own NpgsqlCommand instead of going through SelectAsync, so it
			// opens the connection itself if needed.
			if (connection.State != ConnectionState.Open)
			{
				await connection.OpenAsync().ConfigureAwait(false);
			}
			using (NpgsqlCommand command = new NpgsqlCommand(commandText, connection))
			{
				if (parameters.Count > 0)
				{
					command.Parameters.AddRange(parameters.ToArray());
				}
				// COUNT(*) returns bigint, which arrives as a boxed long. It must be unboxed to
				// long before narrowing, because unboxing straight to int would throw
				// InvalidCastException.
				return (int)(long)(await command.ExecuteScalarAsync().ConfigureAwait(false));
			}
		}

		/// <summary>
		/// Returns either an empty string or a clause that starts with a space, so callers can
		/// append it directly after the table name. The parameter list always holds the values the
		/// clause refers to.
		/// </summary>
		private static (string filter, List<NpgsqlParameter>) BuildFilter(TableFilter filter)
		{
			var list = new List<NpgsqlParameter>();
			var stringBuilder = new StringBuilder();
			bool isFirst = true;
			// The first condition added gets WHERE and each later one gets AND. For example, with
			// RuntimeId and From set, the result is ` WHERE "RuntimeId" = @RuntimeId AND
			// "Timestamp" >= @DateFrom`.
			string getKeyword()
			{
				if (isFirst)
				{
					isFirst = false;
					return "WHERE";
				}
				return "AND";
			}
			// Null, empty or whitespace-only text adds no condition.
			if (!string.IsNullOrWhiteSpace(filter.RuntimeId))
			{
				stringBuilder.Append($" {getKeyword()} \"RuntimeId\" = @RuntimeId");
				list.Add(new NpgsqlParameter("RuntimeId", NpgsqlDbType.Varchar)
				{
					Value = filter.RuntimeId
				});
			}
			if (!string.IsNullOrWhiteSpace(filter.MessageText))
			{
				// The % wildcards are joined in SQL around the bound value, so the search text
				// stays a parameter. ILIKE makes the substring match case-insensitive.
				stringBuilder.Append($" {getKeyword()} \"Message\" ILIKE '%' || @Message || '%'");
				list.Add(new NpgsqlParameter("Message", NpgsqlDbType.Varchar)
				{
					Value = filter.MessageText
				});
			}
			if (!string.IsNullOrWhiteSpace(filter.ExceptionText))
			{
				stringBuilder.Append($" {getKeyword()} \"Exception\" ILIKE '%' || @Exception || '%'");
				list.Add(new NpgsqlParameter("Exception", NpgsqlDbType.Varchar)
				{
					Value = filter.ExceptionText
				});
			}
			// Both date bounds are inclusive, and either one may be set without the other.
			if (filter.From.HasValue)
			{
				stringBuilder.Append($" {getKeyword()} \"Timestamp\" >= @DateFrom");
				list.Add(new NpgsqlParameter("DateFrom", NpgsqlDbType.Timestamp)
				{
					Value = filter.From.Value
				});
			}
			if (filter.To.HasValue)
			{
				stringBuilder.Append($" {getKeyword()} \"Timestamp\" <= @DateTo");
				list.Add(new NpgsqlParameter("DateTo", NpgsqlDbType.Timestamp)
				{
					Value = filter.To.Value
				});
			}
			// Only levels flagged true are included, written as inline integers rather than
			// parameters; for example, keys with integer values 2 and 4 give `"Level" IN (2,4)`.
			// If no level is flagged, no level condition is added and rows of every level match.
			if (filter.Levels.Any((KeyValuePair<RenvoVio.Logging.LogLevels, bool> f) => f.Value))
			{
				stringBuilder.Append($" {getKeyword()} \"Level\" IN ({string.Join(",", from kvp in filter.Levels.Where((KeyValuePair<RenvoVio.Logging.LogLevels, bool> kvp) => kvp.Value)
					select (int)kvp.Key)})");
			}
			return (stringBuilder.ToString(), list);
		}
	}
	/// <summary>
	/// Only describes the history table's columns; this class adds no query helpers of its own.
	/// </summary>
	public class WorkflowServerProcessHistory : DbObject<WorkflowServerProcessHistoryEntity>
	{
		public WorkflowServerProcessHistory(string schemaName, int commandTimeout) : base(schemaName, "WorkflowServerProcessHistory", commandTimeout)
		{
			DBColumns.AddRange(new ColumnInfo[]
			{
				new ColumnInfo
				{
				    Name = "Id",
				    Type = NpgsqlDbType.Uuid,
				    IsKey = true
				},
				new ColumnInfo
				{
				    Name = "ProcessId",
				    Type = NpgsqlDbType.Uuid
				},
				new ColumnInfo
				{
				    Name = "IdentityId"
				},
				new ColumnInfo
				{
				    Name = "AllowedToEmployeeNames"
				},
				new ColumnInfo
				{
				    Name = "TransitionTime",
				    Type = NpgsqlDbType.Timestamp
				},
				new ColumnInfo
				{
				    Name = "Order",
				    Type = NpgsqlDbType.Bigint,
				    IsVirtual = true
				},
				new ColumnInfo
				{
				    Name = "InitialState",
				    Type = NpgsqlDbType.Varchar,
				    Size = -1
				},
				new ColumnInfo
				{
				    Name = "DestinationState",
				    Type = NpgsqlDbType.Varchar,
				    Size = -1
				},
				new ColumnInfo
				{
				    Name = "Command",
				    Type = NpgsqlDbType.Varchar,
				    Size = -1
				}
			});
		}
	}
	/// <summary>
	/// Only describes the stats table's columns, keyed by Id and linked to a process through
	/// ProcessId.
	/// </summary>
	public class WorkflowServerStats : DbObject<WorkflowServerStatsEntity>
	{
		public WorkflowServerStats(string schemaName, int commandTimeout) : base(schemaName, "WorkflowServerStats", commandTimeout)
		{
			DBColumns.AddRange(new ColumnInfo[]
			{
				new ColumnInfo
				{
				    Name = "Id",
				    Type = NpgsqlDbType.Uuid,
				    IsKey = true
				},
				new ColumnInfo
				{
				    Name = "Type"
				},
				new ColumnInfo
				{
				    Name = "DateFrom",
				    Type = NpgsqlDbType.Timestamp
				},
				new ColumnInfo
				{
				    Name = "DateTo",
				    Type = NpgsqlDbType.Timestamp
				},
				new ColumnInfo
				{
				    Name = "Duration",
				    Type = NpgsqlDbType.Integer
				},
				new ColumnInfo
				{
				    Name = "IsSuccess",
				    Type = NpgsqlDbType.Bit
				},
				new ColumnInfo
				{
				    Name = "ProcessId",
				    Type = NpgsqlDbType.Uuid
				}
			});
		}
	}
}
