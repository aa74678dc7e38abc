/*
 * Describes the WORKFLOWFORM table to its DbObject base as a schema, an upper-case table name, a
 * command timeout and a list of columns.
 */
using Oracle.ManagedDataAccess.Client;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.Oracle.Tables
{
    /// <summary>
    /// Table object of "WORKFLOWFORM".
    /// </summary>
    public class WorkflowForm : DbObject<WorkflowFormEntity>
    {
        /// <summary>
        /// The schema and timeout go to the base unchanged, along with the fixed table name.
        /// </summary>
        public WorkflowForm(string schemaName, int commandTimeout) : base(schemaName, "WORKFLOWFORM", commandTimeout)
        {
            // Definition is the only unbounded text and is held as an NCLOB. Version and Lock are
            // 32-bit integers, and both dates are TIMESTAMP.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = OracleDbType.Raw, IsKey = true },
                new ColumnInfo { Name = "Name", Type = OracleDbType.NVarchar2, Size = 512 },
                new ColumnInfo { Name = "Version", Type = OracleDbType.Int32 },
                new ColumnInfo { Name = "CreationDate", Type = OracleDbType.TimeStamp },
                new ColumnInfo { Name = "UpdatedDate", Type = OracleDbType.TimeStamp },
                new ColumnInfo { Name = "Definition", Type = OracleDbType.NClob },
                new ColumnInfo { Name = "Lock", Type = OracleDbType.Int32 },
                new ColumnInfo { Name = "TenantId", Type = OracleDbType.NVarchar2, Size = 1024 },
            });
        }
    }
}
