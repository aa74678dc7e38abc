/*
 * Describes the WORKFLOWPROCESSASSIGNMENT table to its DbObject base. OracleProvider creates one
 * with the provider's schema and command timeout, and the base receives them together with the
 * fixed table name.
 */
using Oracle.ManagedDataAccess.Client;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.Oracle.Tables
{
    /// <summary>
    /// Table object of "WORKFLOWPROCESSASSIGNMENT".
    /// </summary>
    public class WorkflowProcessAssignment : DbObject<WorkflowProcessAssignmentEntity>
    {
        public WorkflowProcessAssignment(string schemaName, int commandTimeout) : base(schemaName, "WORKFLOWPROCESSASSIGNMENT", commandTimeout)
        {
            // Id is the only key column, and ProcessId is a RAW like it. IsActive and IsDeleted
            // are one-character CHAR columns rather than a numeric type. Description, Observers
            // and Tags are NCLOBs with no length bound. AssignmentCode is limited to 450
            // characters, and Name and StatusState to 2000. The two deadlines and DateCreation are
            // TIMESTAMP.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = OracleDbType.Raw, IsKey = true },
                new ColumnInfo { Name = "ProcessId", Type = OracleDbType.Raw },
                new ColumnInfo { Name = "AssignmentCode", Type = OracleDbType.NVarchar2, Size = 450 },
                new ColumnInfo { Name = "Name", Type = OracleDbType.NVarchar2, Size = 2000 },
                new ColumnInfo { Name = "Description", Type = OracleDbType.NClob },
                new ColumnInfo { Name = "StatusState", Type = OracleDbType.NVarchar2, Size = 2000 },
                new ColumnInfo { Name = "Executor", Type = OracleDbType.NVarchar2, Size = 256 },
                new ColumnInfo { Name = "Observers", Type = OracleDbType.NClob },
                new ColumnInfo { Name = "Tags", Type = OracleDbType.NClob },
                new ColumnInfo { Name = "IsActive", Type = OracleDbType.Char, Size = 1 },
                new ColumnInfo { Name = "IsDeleted", Type = OracleDbType.Char, Size = 1 },
                new ColumnInfo { Name = "DeadlineToStart", Type = OracleDbType.TimeStamp },
                new ColumnInfo { Name = "DeadlineToComplete", Type = OracleDbType.TimeStamp },
                new ColumnInfo { Name = "DateCreation", Type = OracleDbType.TimeStamp },
                new ColumnInfo { Name = "TenantId", Type = OracleDbType.NVarchar2, Size = 1024 },
            });
        }
    }
}
