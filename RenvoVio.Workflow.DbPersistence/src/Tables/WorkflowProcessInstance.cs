/*
 * Describes the WorkflowProcessInstance table for WorkflowProcessInstanceEntity rows, passing
 * schema, table name and command timeout to the base and registering eighteen columns.
 */
using System.Data;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.DbPersistence.Tables
{
    /// <summary>
    /// Table object of "WorkflowProcessInstance".
    /// </summary>
    public class WorkflowProcessInstance : DbObject<WorkflowProcessInstanceEntity>
    {
        /// <summary>
        /// Only the table name is fixed; the schema and the timeout come from the caller.
        /// </summary>
        public WorkflowProcessInstance(string schemaName, int commandTimeout) : base(schemaName, "WorkflowProcessInstance", commandTimeout)
        {
            // Id is the only key column. ParentProcessId, RootProcessId, SubprocessName and
            // StartingTransition are the fields that ProcessInstanceTreeItem carries when a
            // process tree is read from this table. SchemeId is a UniqueIdentifier, the same type
            // as the Id key of WorkflowProcessScheme. Every state, activity and name column here
            // has Size -1 (NVARCHAR(MAX)), so none of them has a length limit in this list.
            // CreationDate and LastTransitionDate are DateTime2.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = SqlDbType.UniqueIdentifier, IsKey = true },
                new ColumnInfo { Name = "StateName", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "ActivityName", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "SchemeId", Type = SqlDbType.UniqueIdentifier },
                new ColumnInfo { Name = "PreviousState", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "PreviousStateForDirect", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "PreviousStateForReverse", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "PreviousActivity", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "PreviousActivityForDirect", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "PreviousActivityForReverse", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "ParentProcessId", Type = SqlDbType.UniqueIdentifier },
                new ColumnInfo { Name = "RootProcessId", Type = SqlDbType.UniqueIdentifier },
                new ColumnInfo { Name = "StartingTransition", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "SubprocessName", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "CreationDate", Type = SqlDbType.DateTime2 },
                new ColumnInfo { Name = "LastTransitionDate", Type = SqlDbType.DateTime2 },
                new ColumnInfo { Name = "CalendarName", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "TenantId", Type = SqlDbType.NVarChar, Size = 1024 },
            });
        }
    }
}
