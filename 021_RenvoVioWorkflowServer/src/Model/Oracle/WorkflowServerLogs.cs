/*
 * Maps the server log table and serves a filtered, sorted, paged log view, a row count for the
 * same filter, and a purge by timestamp. GetLogsAsync and GetCountLogsAsync both run BuildFilter
 * on the same TableFilter, so the page and the total are computed over the same WHERE clause. The
 * page query goes through the inherited SelectAsync, while the count opens the connection itself
 * if needed and runs its own scalar command.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using RenvoVio.Workflow.Oracle;
using RenvoVio.WorkflowServer.Logging;
using RenvoVio.WorkflowServer.Logging;
using RenvoVio.WorkflowServer.Model.Entity;
using Oracle.ManagedDataAccess.Client;

namespace RenvoVio.WorkflowServer.Model.Oracle;

public class WorkflowServerLogs : DbObject<WorkflowServerLogsEntity>
{
    public WorkflowServerLogs(string schemaName, int commandTimeout) : base(schemaName, "WorkflowServerLogs", commandTimeout)
    {
        DBColumns.AddRange(new[]
            {
                new ColumnInfo {Name = "Id", Type = OracleDbType.Raw, IsKey = true},
                new ColumnInfo {Name = "Timestamp", Type = OracleDbType.Date},
                new ColumnInfo {Name = "Exception", Type = OracleDbType.NClob},
                new ColumnInfo {Name = "Message", Type = OracleDbType.NClob},
                new ColumnInfo {Name = "MessageTemplate", Type = OracleDbType.NClob},
                new ColumnInfo {Name = "PropertiesJson", Type = OracleDbType.NClob},
                new ColumnInfo {Name = "LOGLEVEL", Type = OracleDbType.Int16},
                new ColumnInfo {Name = "RuntimeId", Type = OracleDbType.NVarchar2},
            }
        );
    }

    public async Task<int> DeleteOldEntriesAsync(OracleConnection connection, DateTime date)
    {
        // Unlike the process log purge, this compares the TIMESTAMP column and binds the cutoff as
        // an Oracle Date.
        var paramDateTo = new OracleParameter("mindate", OracleDbType.Date) {Value = date, Direction = ParameterDirection.Input};
        var cmd = $"DELETE FROM {ObjectName} WHERE TIMESTAMP < :mindate";

        return await ExecuteCommandNonQueryAsync(connection, cmd, paramDateTo).ConfigureAwait(false);
    }

    public async Task<WorkflowServerLogsEntity[]> GetLogsAsync(OracleConnection connection, TableRequest request)
    {
        (string filter, var parameters) = BuildFilter(request.Filter);

        // Any direction other than Asc sorts descending.
        var direction = request.Sort.Direction == SortDirections.Asc ? "ASC" : "DESC";

        // The column name is spliced into the SQL text, so it comes only from this fixed switch;
        // any other SortColumns value throws ArgumentOutOfRangeException.
        var column = request.Sort.Column switch
        {
            SortColumns.Timestamp => "TIMESTAMP",
            SortColumns.Type => "LOGLEVEL",
            _ => throw new ArgumentOutOfRangeException()
        };

        // filter is either empty or begins with a space and WHERE, so it fits directly between the
        // table name and ORDER BY.
        var cmd = $"SELECT * from {ObjectName} {filter} ORDER BY {column} {direction} OFFSET :offset ROWS " +
                  "FETCH NEXT :pagesize ROWS ONLY";
        // PageIndex is one-based: with PageSize 25 and PageIndex 3 the offset is 25 × 2 = 50, so
        // rows 51 to 75 come back.
        parameters.Add(new OracleParameter("offset", OracleDbType.Int32)
        {
            Value = request.PageSize * (request.PageIndex - 1), Direction = ParameterDirection.Input
        });
        parameters.Add(new OracleParameter("pagesize", OracleDbType.Int32){Value = request.PageSize, Direction = ParameterDirection.Input});

        return await SelectAsync(connection, cmd, parameters.ToArray()).ConfigureAwait(false);
    }

    public async Task<int> GetCountLogsAsync(OracleConnection connection, TableRequest request)
    {
        var (filter, parameters) = BuildFilter(request.Filter);

        var commandText = $"SELECT COUNT(*) FROM {ObjectName} " + filter;
        // This query does not go through the base helpers, so it opens the connection itself when
        // the caller has not.
        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync().ConfigureAwait(false);
        }

        using var command = connection.CreateCommand();
        command.CommandText = commandText;

        if (parameters.Count > 0)
            command.Parameters.AddRange(parameters.ToArray());

        object result = await command.ExecuteScalarAsync().ConfigureAwait(false);

        // COUNT(*) comes back as an Oracle numeric value, which Convert.ToInt32 narrows to int.
        return Convert.ToInt32(result);
    }

    /// <summary>
    /// Builds the WHERE text and its parameters together, so each placeholder is appended in the
    /// same branch that adds its parameter; an entirely empty filter yields an empty string and an
    /// empty list.
    /// </summary>
    private static (string, List<OracleParameter>) BuildFilter(TableFilter filter)
    {
        var parameters = new List<OracleParameter>();
        var filterCase = new StringBuilder();
        var isFirst = true;

        // Returns WHERE for the first condition and AND for every later one by flipping the
        // captured isFirst flag, so conditions can be appended in any combination.
        string GetKeyword()
        {
            if (isFirst)
            {
                isFirst = false;
                return "WHERE";
            }

            return "AND";
        }

        // Null, empty or whitespace-only strings count as absent and add no condition.
        if (!string.IsNullOrWhiteSpace(filter.RuntimeId))
        {
            filterCase.Append($" {GetKeyword()} RUNTIMEID = :runtimeid");
            parameters.Add(new OracleParameter("runtimeid", OracleDbType.NVarchar2){Value = filter.RuntimeId, Direction = ParameterDirection.Input});
        }

        if (!string.IsNullOrWhiteSpace(filter.MessageText))
        {
            // The search text is bound rather than concatenated into the SQL. Upper-casing both
            // sides makes the match case-insensitive.
            filterCase.Append($" {GetKeyword()} instr(upper(MESSAGE), upper(:message)) > 0");
            parameters.Add(new OracleParameter("message", OracleDbType.NVarchar2){Value = filter.MessageText, Direction = ParameterDirection.Input});
        }

        // Same bound, case-insensitive substring match as the message filter, applied to the
        // EXCEPTION column.
        if (!string.IsNullOrWhiteSpace(filter.ExceptionText))
        {
            filterCase.Append($" {GetKeyword()} instr(upper(EXCEPTION), upper(:exception)) > 0");
            parameters.Add(new OracleParameter("exception", OracleDbType.NVarchar2){Value = filter.ExceptionText, Direction = ParameterDirection.Input});
        }

        // From and To are both inclusive bounds on TIMESTAMP.
        if (filter.From.HasValue)
        {
            filterCase.Append($" {GetKeyword()} TIMESTAMP >= :datefrom");
            parameters.Add(new OracleParameter("datefrom", OracleDbType.Date) {Value = filter.From.Value, Direction = ParameterDirection.Input});
        }

        if (filter.To.HasValue)
        {
            filterCase.Append($" {GetKeyword()} TIMESTAMP <= :dateto");
            parameters.Add(new OracleParameter("dateto", OracleDbType.Date) {Value = filter.To.Value, Direction = ParameterDirection.Input});
        }

        // Levels maps each level to a selected flag; the selected keys are written into the SQL as
        // integer literals rather than bound, e.g. levels 2 and 4 give LOGLEVEL IN (2,4). With
        // none selected, no level condition is added.
        if (filter.Levels.Any(f => f.Value))
        {
            filterCase.Append(
                $" {GetKeyword()} LOGLEVEL IN ({string.Join(",", filter.Levels.Where(kvp => kvp.Value).Select(kvp => (int)kvp.Key))})");
        }

        return (filterCase.ToString(), parameters);
    }
}
