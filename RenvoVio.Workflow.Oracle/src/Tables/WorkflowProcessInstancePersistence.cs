/*
 * Describes the process parameter table to its DbObject base. Its name WORKFLOWPROCESSINSTANCEP is
 * shorter than the class name and fits within Oracle's 30-character identifier limit.
 */
using Oracle.ManagedDataAccess.Client;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.Oracle.Tables
{
    /// <summary>
    /// Table object of "WORKFLOWPROCESSINSTANCEP".
    /// </summary>
    public class WorkflowProcessInstancePersistence : DbObject<WorkflowProcessInstancePersistenceEntity>
    {
        public WorkflowProcessInstancePersistence(string schemaName, int commandTimeout) : base(schemaName, "WORKFLOWPROCESSINSTANCEP", commandTimeout)
        {
            // Rows are keyed by Id, and ProcessId names a process as a RAW. ParameterName holds up
            // to 450 characters, and Value is an NCLOB.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = OracleDbType.Raw, IsKey = true },
                new ColumnInfo { Name = "ProcessId", Type = OracleDbType.Raw },
                new ColumnInfo { Name = "ParameterName", Type = OracleDbType.NVarchar2, Size = 450 },
                new ColumnInfo { Name = "Value", Type = OracleDbType.NClob },
                new ColumnInfo { Name = "TenantId", Type = OracleDbType.NVarchar2, Size = 1024 },
            });
        }
    }
}
