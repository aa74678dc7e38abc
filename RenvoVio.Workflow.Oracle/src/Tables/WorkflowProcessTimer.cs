/*
 * Describes the process timer table to the generic Oracle table object. The constructor fixes the
 * table name, passes the schema and command timeout through, and registers the columns that timer
 * entity rows are read from and written to.
 */
using Oracle.ManagedDataAccess.Client;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.Oracle.Tables
{
    /// <summary>
    /// Table object of "WORKFLOWPROCESSTIMER".
    /// </summary>
    public class WorkflowProcessTimer : DbObject<WorkflowProcessTimerEntity>
    {
        public WorkflowProcessTimer(string schemaName, int commandTimeout) : base(schemaName, "WORKFLOWPROCESSTIMER", commandTimeout)
        {
            // Id is the only key column, and Size is given only for the text and Char columns.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = OracleDbType.Raw, IsKey = true },
                new ColumnInfo { Name = "ProcessId", Type = OracleDbType.Raw },
                new ColumnInfo { Name = "RootProcessId", Type = OracleDbType.Raw },
                new ColumnInfo { Name = "Name", Type = OracleDbType.NVarchar2, Size = 450 },
                new ColumnInfo { Name = "NextExecutionDateTime", Type = OracleDbType.TimeStamp },
                new ColumnInfo { Name = "Ignore", Type = OracleDbType.Char, Size = 1 },
                new ColumnInfo { Name = "TenantId", Type = OracleDbType.NVarchar2, Size = 1024 },
            });
        }
    }
}
