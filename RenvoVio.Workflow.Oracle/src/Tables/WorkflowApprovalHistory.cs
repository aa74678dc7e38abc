/*
 * Describes the WORKFLOWAPPROVALHISTORY table to its DbObject base. The constructor hands up the
 * schema, the table name and the command timeout, then lists each column with its Oracle type and
 * size.
 */
using Oracle.ManagedDataAccess.Client;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.Oracle.Tables
{
    /// <summary>
    /// Table object of "WORKFLOWAPPROVALHISTORY".
    /// </summary>
    public class WorkflowApprovalHistory : DbObject<WorkflowApprovalHistoryEntity>
    {
        /// <summary>
        /// OracleProvider builds one instance with its SchemaName and GlobalCommandTimeout, so this
        /// timeout is in seconds.
        /// </summary>
        public WorkflowApprovalHistory(string schemaName, int commandTimeout) : base(schemaName, "WORKFLOWAPPROVALHISTORY", commandTimeout)
        {
            // Id is the only key column, and ProcessId is a RAW like Id. AllowedTo and Commentary
            // are NCLOBs with no length bound, while the other text columns are NVARCHAR2 limited
            // by Size.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = OracleDbType.Raw, IsKey = true },
                new ColumnInfo { Name = "ProcessId", Type = OracleDbType.Raw },
                new ColumnInfo { Name = "IdentityId", Type = OracleDbType.NVarchar2, Size = 256 },
                new ColumnInfo { Name = "AllowedTo", Type = OracleDbType.NClob },
                new ColumnInfo { Name = "TransitionTime", Type = OracleDbType.TimeStamp },
                new ColumnInfo { Name = "Sort", Type = OracleDbType.Int64 },
                new ColumnInfo { Name = "InitialState", Type = OracleDbType.NVarchar2, Size = 2000 },
                new ColumnInfo { Name = "DestinationState", Type = OracleDbType.NVarchar2, Size = 2000 },
                new ColumnInfo { Name = "TriggerName", Type = OracleDbType.NVarchar2, Size = 2000 },
                new ColumnInfo { Name = "Commentary", Type = OracleDbType.NClob },
                new ColumnInfo { Name = "TenantId", Type = OracleDbType.NVarchar2, Size = 1024 },
            });
        }
    }
}
