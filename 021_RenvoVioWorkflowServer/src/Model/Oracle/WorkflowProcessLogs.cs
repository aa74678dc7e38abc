/*
 * Maps the per-process log table to its entity through a column list, and offers reads by process
 * id plus a purge by creation date. Each method builds Oracle SQL with bound parameters and passes
 * it, with the caller's open or closed OracleConnection, to the inherited SelectAsync or
 * ExecuteCommandNonQueryAsync. The Guid process id is always bound as its byte array against a Raw
 * column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using RenvoVio.Workflow.Oracle;
using RenvoVio.WorkflowServer.Model.Entity;
using Oracle.ManagedDataAccess.Client;

namespace RenvoVio.WorkflowServer.Model.Oracle;

public class WorkflowProcessLogs : DbObject<WorkflowProcessLogsEntity>
{
    public WorkflowProcessLogs(string schemaName, int commandTimeout) : base(schemaName, "WORKFLOWSERVERPROCESSLOGS", commandTimeout)
    {
        // Registers the table's columns with their Oracle types; Id is flagged as the key, and the
        // three NClob columns hold free text.
        DBColumns.AddRange(new[]
            {
                new ColumnInfo {Name = "Id", Type = OracleDbType.Raw, IsKey = true},
                new ColumnInfo {Name = "ProcessId", Type = OracleDbType.Raw},
                new ColumnInfo {Name = "CreatedOn", Type = OracleDbType.TimeStamp},
                new ColumnInfo {Name = "Timestamp", Type = OracleDbType.TimeStamp},
                new ColumnInfo {Name = "SchemeCode", Type = OracleDbType.NVarchar2},
                new ColumnInfo {Name = "Message", Type = OracleDbType.NClob},
                new ColumnInfo {Name = "Properties", Type = OracleDbType.NClob},
                new ColumnInfo {Name = "Exception", Type = OracleDbType.NClob},
                new ColumnInfo {Name = "TenantId", Type = OracleDbType.NVarchar2},
            }
        );
    }


    public async Task<WorkflowProcessLogsEntity[]> GetAsync(OracleConnection connection,Guid processId)
    {
        // Guid.ToByteArray yields .NET's mixed-endian byte order, so a stored ProcessId matches
        // only if it was written as the same byte array.
        var @param = new OracleParameter("processid", OracleDbType.Raw){Value = processId.ToByteArray(), Direction = ParameterDirection.Input};
        var cmd = $"SELECT * from {ObjectName} where ProcessId = :processid";

        return await SelectAsync(connection, cmd, @param).ConfigureAwait(false);
    }


    public async Task<WorkflowProcessLogsEntity[]> GetLastAsync(OracleConnection connection,Guid processId, DateTime time, int count)
    {
        var param = new List<OracleParameter>();
        var cmd = $"SELECT * from {ObjectName} where ProcessId = :processid";

        // A default DateTime means no lower bound; otherwise only rows created strictly after time
        // are returned.
        if (time != default(DateTime))
        {
            cmd = cmd + " and CreatedOn > :time";
            param.Add(new OracleParameter("time", OracleDbType.TimeStamp){Value = time});
        }

        cmd = cmd + " ORDER BY CreatedOn DESC";

        // A count of 0 returns every matching row, newest first; any other count caps the result,
        // e.g. count 20 gives the 20 most recent entries.
        if (count != 0)
        {
            cmd = cmd + " FETCH NEXT :count ROWS ONLY";
            param.Add(new OracleParameter("count", OracleDbType.Int32){Value = count});
        }

        param.Add(new OracleParameter("processid", OracleDbType.Raw){Value = processId.ToByteArray(), Direction = ParameterDirection.Input});

        return await SelectAsync(connection, cmd, param.ToArray()).ConfigureAwait(false);
    }


    public async Task<WorkflowProcessLogsEntity[]> GetEarlyAsync(OracleConnection connection,Guid processId, DateTime time, int count)
    {
        var param = new List<OracleParameter>();
        // Unlike GetLastAsync, both bounds are always applied, so a count of 0 returns no rows and
        // a default time matches nothing; otherwise it returns the count newest rows strictly
        // before time.
        var cmd = $"SELECT * from {ObjectName} where ProcessId = :processid and CreatedOn < :time ORDER BY CreatedOn DESC FETCH NEXT :count ROWS ONLY";

        param.Add(new OracleParameter("time", OracleDbType.TimeStamp) {Value = time});
        param.Add(new OracleParameter("count", OracleDbType.Int32) {Value = count});
        param.Add(new OracleParameter("processid", OracleDbType.Raw) {Value = processId.ToByteArray(), Direction = ParameterDirection.Input});

        return await SelectAsync(connection, cmd, param.ToArray()).ConfigureAwait(false);
    }

    public async Task<int> DeleteOldEntriesAsync(OracleConnection connection, DateTime date)
    {
        var paramDateTo = new OracleParameter("mindate", OracleDbType.TimeStamp){Value = date, Direction = ParameterDirection.Input};
        // Only rows created strictly before date are deleted, and the integer from
        // ExecuteCommandNonQueryAsync is passed back unchanged.
        var cmd = $"DELETE FROM {ObjectName} WHERE CreatedOn < :mindate";

        return await ExecuteCommandNonQueryAsync(connection,cmd, paramDateTo).ConfigureAwait(false);
    }
}
