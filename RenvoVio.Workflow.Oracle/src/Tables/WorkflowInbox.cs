/*
 * Describes the WORKFLOWINBOX table to its DbObject base. OracleProvider creates one with its
 * schema and a command timeout in seconds.
 */
using Oracle.ManagedDataAccess.Client;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.Oracle.Tables
{
    /// <summary>
    /// Table object of "WORKFLOWINBOX".
    /// </summary>
    public class WorkflowInbox : DbObject<InboxEntity>
    {
        public WorkflowInbox(string schemaName, int commandTimeout) : base(schemaName, "WORKFLOWINBOX", commandTimeout)
        {
            // Id is the key and ProcessId is a RAW like Id. IdentityId is text of up to 256
            // characters, and AvailableCommands is an NCLOB with no such bound.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = OracleDbType.Raw, IsKey = true },
                new ColumnInfo { Name = "ProcessId", Type = OracleDbType.Raw },
                new ColumnInfo { Name = "IdentityId", Type = OracleDbType.NVarchar2, Size = 256 },
                new ColumnInfo { Name = "AddingDate", Type = OracleDbType.TimeStamp },
                new ColumnInfo { Name = "AvailableCommands", Type = OracleDbType.NClob },
                new ColumnInfo { Name = "TenantId", Type = OracleDbType.NVarchar2, Size = 1024 },
            });
        }
    }
}
