/*
 * Describes the runtime table to the generic Oracle table object. Unlike the other tables here, it
 * is keyed by a text id rather than a Raw Id.
 */
using Oracle.ManagedDataAccess.Client;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.Oracle.Tables
{
    /// <summary>
    /// Table object of "WORKFLOWRUNTIME" (named apart from the engine's WorkflowRuntime class).
    /// </summary>
    public class WorkflowRuntimeTable : DbObject<WorkflowRuntimeEntity>
    {
        public WorkflowRuntimeTable(string schemaName, int commandTimeout) : base(schemaName, "WORKFLOWRUNTIME", commandTimeout)
        {
            // RuntimeId, an NVarchar2 of 450, is the only key. Lock is Raw, Status is an Int16,
            // and the three times are timestamps.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "RuntimeId", Type = OracleDbType.NVarchar2, Size = 450, IsKey = true },
                new ColumnInfo { Name = "Lock", Type = OracleDbType.Raw },
                new ColumnInfo { Name = "Status", Type = OracleDbType.Int16 },
                new ColumnInfo { Name = "RestorerId", Type = OracleDbType.NVarchar2, Size = 450 },
                new ColumnInfo { Name = "NextTimerTime", Type = OracleDbType.TimeStamp },
                new ColumnInfo { Name = "NextServiceTimerTime", Type = OracleDbType.TimeStamp },
                new ColumnInfo { Name = "LastAliveSignal", Type = OracleDbType.TimeStamp },
            });
        }
    }
}
