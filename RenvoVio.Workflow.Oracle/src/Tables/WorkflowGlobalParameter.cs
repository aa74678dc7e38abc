/*
 * Describes the WORKFLOWGLOBALPARAMETER table to its DbObject base. OracleProvider creates it with
 * the provider's schema and command timeout.
 */
using Oracle.ManagedDataAccess.Client;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.Oracle.Tables
{
    /// <summary>
    /// Table object of "WORKFLOWGLOBALPARAMETER".
    /// </summary>
    public class WorkflowGlobalParameter : DbObject<WorkflowGlobalParameterEntity>
    {
        public WorkflowGlobalParameter(string schemaName, int commandTimeout) : base(schemaName, "WORKFLOWGLOBALPARAMETER", commandTimeout)
        {
            // Each row is keyed by Id. Type and Name are NVARCHAR2 text limited to 512 and 256
            // characters, while Value is an NCLOB and has no such bound.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = OracleDbType.Raw, IsKey = true },
                new ColumnInfo { Name = "Type", Type = OracleDbType.NVarchar2, Size = 512 },
                new ColumnInfo { Name = "Name", Type = OracleDbType.NVarchar2, Size = 256 },
                new ColumnInfo { Name = "Value", Type = OracleDbType.NClob },
                new ColumnInfo { Name = "TenantId", Type = OracleDbType.NVarchar2, Size = 1024 },
            });
        }
    }
}
