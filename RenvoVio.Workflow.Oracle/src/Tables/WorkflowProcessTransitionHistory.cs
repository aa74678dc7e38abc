/*
 * Describes the transition history table to the generic Oracle table object, with one row per
 * recorded transition. The constructor fixes the table name, passes the schema and command timeout
 * through, and registers the columns of the history entity.
 */
using Oracle.ManagedDataAccess.Client;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.Oracle.Tables
{
    /// <summary>
    /// Table object of "WORKFLOWPROCESSTRANSITIONH".
    /// </summary>
    public class WorkflowProcessTransitionHistory : DbObject<WorkflowProcessTransitionHistoryEntity>
    {
        /// <summary>
        /// The table name is passed as written; only the schema and the timeout come from the
        /// caller.
        /// </summary>
        public WorkflowProcessTransitionHistory(string schemaName, int commandTimeout) : base(schemaName, "WORKFLOWPROCESSTRANSITIONH", commandTimeout)
        {
            // Id is the only key, and ProcessId is a plain Raw column with no key flag. Identity
            // ids and names are limited to 256 characters, activity, state and trigger names to
            // 2000, the classifier to 32 and TenantId to 1024. The two times are timestamps, and
            // the duration is an Int64 with no size.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = OracleDbType.Raw, IsKey = true },
                new ColumnInfo { Name = "ProcessId", Type = OracleDbType.Raw },
                new ColumnInfo { Name = "ExecutorIdentityId", Type = OracleDbType.NVarchar2, Size = 256 },
                new ColumnInfo { Name = "ActorIdentityId", Type = OracleDbType.NVarchar2, Size = 256 },
                new ColumnInfo { Name = "ExecutorName", Type = OracleDbType.NVarchar2, Size = 256 },
                new ColumnInfo { Name = "ActorName", Type = OracleDbType.NVarchar2, Size = 256 },
                new ColumnInfo { Name = "FromActivityName", Type = OracleDbType.NVarchar2, Size = 2000 },
                new ColumnInfo { Name = "ToActivityName", Type = OracleDbType.NVarchar2, Size = 2000 },
                new ColumnInfo { Name = "ToStateName", Type = OracleDbType.NVarchar2, Size = 2000 },
                new ColumnInfo { Name = "TransitionTime", Type = OracleDbType.TimeStamp },
                new ColumnInfo { Name = "TransitionClassifier", Type = OracleDbType.NVarchar2, Size = 32 },
                new ColumnInfo { Name = "IsFinalised", Type = OracleDbType.Char, Size = 1 },
                new ColumnInfo { Name = "FromStateName", Type = OracleDbType.NVarchar2, Size = 2000 },
                new ColumnInfo { Name = "TriggerName", Type = OracleDbType.NVarchar2, Size = 2000 },
                new ColumnInfo { Name = "StartTransitionTime", Type = OracleDbType.TimeStamp },
                new ColumnInfo { Name = "TransitionDuration", Type = OracleDbType.Int64 },
                new ColumnInfo { Name = "TenantId", Type = OracleDbType.NVarchar2, Size = 1024 },
            });
        }
    }
}
