/*
 * Describes the WORKFLOWPROCESSINSTANCES table to its DbObject base. OracleProvider creates it
 * with its schema and command timeout.
 */
using Oracle.ManagedDataAccess.Client;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.Oracle.Tables
{
    /// <summary>
    /// Table object of "WORKFLOWPROCESSINSTANCES".
    /// </summary>
    public class WorkflowProcessInstanceStatus : DbObject<WorkflowProcessInstanceStatusEntity>
    {
        public WorkflowProcessInstanceStatus(string schemaName, int commandTimeout) : base(schemaName, "WORKFLOWPROCESSINSTANCES", commandTimeout)
        {
            // Status is a 16-bit integer. Lock is a RAW column of the same type as Id, RuntimeId
            // is text of up to 450 characters, and SetTime is a TIMESTAMP.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = OracleDbType.Raw, IsKey = true },
                new ColumnInfo { Name = "Status", Type = OracleDbType.Int16 },
                new ColumnInfo { Name = "Lock", Type = OracleDbType.Raw },
                new ColumnInfo { Name = "RuntimeId", Type = OracleDbType.NVarchar2, Size = 450 },
                new ColumnInfo { Name = "SetTime", Type = OracleDbType.TimeStamp },
                new ColumnInfo { Name = "TenantId", Type = OracleDbType.NVarchar2, Size = 1024 },
            });
        }
    }
}
