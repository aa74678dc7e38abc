/*
 * Maps the stats table to its entity by registering its columns and their Oracle types on the
 * inherited base; it adds no queries of its own.
 */
using RenvoVio.Workflow.Oracle;
using RenvoVio.WorkflowServer.Model.Entity;
using Oracle.ManagedDataAccess.Client;

namespace RenvoVio.WorkflowServer.Model.Oracle;

public class WorkflowServerStats : DbObject<WorkflowServerStatsEntity>
{
    public WorkflowServerStats(string schemaName, int commandTimeout) : base(schemaName, "WorkflowServerStats", commandTimeout)
    {
        // Id is the Raw key, and ProcessId is also bound as Raw, matching how process ids are
        // stored in the other tables.
        DBColumns.AddRange(new[]
            {
                new ColumnInfo {Name = "Id", Type = OracleDbType.Raw, IsKey = true},
                new ColumnInfo {Name = "Type"},
                new ColumnInfo {Name = "DateFrom", Type = OracleDbType.Date},
                new ColumnInfo {Name = "DateTo", Type = OracleDbType.Date},
                new ColumnInfo {Name = "Duration", Type = OracleDbType.Int32},
                new ColumnInfo {Name = "IsSuccess", Type = OracleDbType.Byte},
                new ColumnInfo {Name = "ProcessId", Type = OracleDbType.Raw}
            }
        );
    }
}
