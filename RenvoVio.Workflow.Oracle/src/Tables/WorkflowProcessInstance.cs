/*
 * Describes the WORKFLOWPROCESSINSTANCE table to its DbObject base, and OracleProvider creates it
 * with its schema and timeout. The Id, ParentProcessId, RootProcessId, SubprocessName and
 * StartingTransition columns are the ones that ProcessInstanceTreeItem carries for each process of
 * a tree.
 */
using Oracle.ManagedDataAccess.Client;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.Oracle.Tables
{
    /// <summary>
    /// Table object of "WORKFLOWPROCESSINSTANCE".
    /// </summary>
    public class WorkflowProcessInstance : DbObject<WorkflowProcessInstanceEntity>
    {
        public WorkflowProcessInstance(string schemaName, int commandTimeout) : base(schemaName, "WORKFLOWPROCESSINSTANCE", commandTimeout)
        {
            // Id is the only key, and SchemeId, ParentProcessId and RootProcessId are RAW like Id.
            // ProcessInstanceTreeItem types ParentProcessId as Guid? and RootProcessId as Guid, so
            // of the two only the parent can be absent in a tree item. The current, previous,
            // direct and reverse state and activity names are each NVARCHAR2 of up to 2000
            // characters, and CreationDate and LastTransitionDate are TIMESTAMP.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = OracleDbType.Raw, IsKey = true },
                new ColumnInfo { Name = "StateName", Type = OracleDbType.NVarchar2, Size = 2000 },
                new ColumnInfo { Name = "ActivityName", Type = OracleDbType.NVarchar2, Size = 2000 },
                new ColumnInfo { Name = "SchemeId", Type = OracleDbType.Raw },
                new ColumnInfo { Name = "PreviousState", Type = OracleDbType.NVarchar2, Size = 2000 },
                new ColumnInfo { Name = "PreviousStateForDirect", Type = OracleDbType.NVarchar2, Size = 2000 },
                new ColumnInfo { Name = "PreviousStateForReverse", Type = OracleDbType.NVarchar2, Size = 2000 },
                new ColumnInfo { Name = "PreviousActivity", Type = OracleDbType.NVarchar2, Size = 2000 },
                new ColumnInfo { Name = "PreviousActivityForDirect", Type = OracleDbType.NVarchar2, Size = 2000 },
                new ColumnInfo { Name = "PreviousActivityForReverse", Type = OracleDbType.NVarchar2, Size = 2000 },
                new ColumnInfo { Name = "ParentProcessId", Type = OracleDbType.Raw },
                new ColumnInfo { Name = "RootProcessId", Type = OracleDbType.Raw },
                new ColumnInfo { Name = "StartingTransition", Type = OracleDbType.NVarchar2, Size = 2000 },
                new ColumnInfo { Name = "SubprocessName", Type = OracleDbType.NVarchar2, Size = 2000 },
                new ColumnInfo { Name = "CreationDate", Type = OracleDbType.TimeStamp },
                new ColumnInfo { Name = "LastTransitionDate", Type = OracleDbType.TimeStamp },
                new ColumnInfo { Name = "CalendarName", Type = OracleDbType.NVarchar2, Size = 2000 },
                new ColumnInfo { Name = "TenantId", Type = OracleDbType.NVarchar2, Size = 1024 },
            });
        }
    }
}
