/*
 * Maps workflowprocessinstance onto WorkflowProcessInstanceEntity: one row per process instance,
 * with its current state and activity, the scheme it runs through SchemeId, and its place in a
 * process tree. ProcessInstanceTreeItem is the narrower shape read from this same table, taking
 * only Id, ParentProcessId, RootProcessId, SubprocessName and StartingTransition.
 */
using MySqlConnector;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.MySQL.Tables
{
    /// <summary>
    /// Table object of `workflowprocessinstance`.
    /// </summary>
    public class WorkflowProcessInstance : DbObject<WorkflowProcessInstanceEntity>
    {
        public WorkflowProcessInstance(int commandTimeout) : base("workflowprocessinstance", commandTimeout)
        {
            // The current state and activity each have three previous columns (plain, ForDirect
            // and ForReverse), all LongText. ParentProcessId and RootProcessId are stored in the
            // same 16-byte binary form as Id.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = MySqlDbType.Binary, Size = 16, IsKey = true },
                new ColumnInfo { Name = "StateName", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "ActivityName", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "SchemeId", Type = MySqlDbType.Binary, Size = 16 },
                new ColumnInfo { Name = "PreviousState", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "PreviousStateForDirect", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "PreviousStateForReverse", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "PreviousActivity", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "PreviousActivityForDirect", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "PreviousActivityForReverse", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "ParentProcessId", Type = MySqlDbType.Binary, Size = 16 },
                new ColumnInfo { Name = "RootProcessId", Type = MySqlDbType.Binary, Size = 16 },
                new ColumnInfo { Name = "StartingTransition", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "SubprocessName", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "CreationDate", Type = MySqlDbType.DateTime },
                new ColumnInfo { Name = "LastTransitionDate", Type = MySqlDbType.DateTime },
                new ColumnInfo { Name = "CalendarName", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "TenantId", Type = MySqlDbType.VarChar, Size = 1024 },
            });
        }
    }
}
