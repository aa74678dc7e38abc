/*
 * Maps the process transition history table to its entity by registering its columns on the
 * inherited base, adding no queries of its own.
 */
using RenvoVio.Workflow.Oracle;
using RenvoVio.WorkflowServer.Model.Entity;
using Oracle.ManagedDataAccess.Client;

namespace RenvoVio.WorkflowServer.Model.Oracle;

public class WorkflowServerProcessHistory : DbObject<WorkflowServerProcessHistoryEntity>
{
    public WorkflowServerProcessHistory(string schemaName, int commandTimeout) : base(schemaName, "WorkflowServerProcessHistory", commandTimeout)
    {
        // Columns listed without a Type or Size keep ColumnInfo's default values for them.
        DBColumns.AddRange(new[]
            {
                new ColumnInfo {Name = "Id", Type = OracleDbType.Raw, IsKey = true},
                new ColumnInfo {Name = "ProcessId", Type = OracleDbType.Raw},
                new ColumnInfo {Name = "IdentityId"},
                new ColumnInfo {Name = "AllowedToEmployeeNames"},
                new ColumnInfo
                {
                    Name = "TransitionTime", Type = OracleDbType.Date
                },
                new ColumnInfo {Name = "Order", IsVirtual = true, Type = OracleDbType.Int64},
                new ColumnInfo
                {
                    Name = "InitialState", Size = -1
                },
                new ColumnInfo
                {
                    Name = "DestinationState"
                },
                new ColumnInfo
                {
                    Name = "Command"
                }
            }
        );
    }
}
