/*
 * Maps workflowprocessassignment onto WorkflowProcessAssignmentEntity, one row per assignment of a
 * process. Its columns are those the Oracle provider reads and writes for assignments, including
 * DateCreation, plus a TenantId.
 */
using MySqlConnector;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.MySQL.Tables
{
    /// <summary>
    /// Table object of `workflowprocessassignment`.
    /// </summary>
    public class WorkflowProcessAssignment : DbObject<WorkflowProcessAssignmentEntity>
    {
        public WorkflowProcessAssignment(int commandTimeout) : base("workflowprocessassignment", commandTimeout)
        {
            // AssignmentCode is capped at 2048 characters and Executor at 256. Observers and Tags
            // are LongText, the kind of column the Oracle provider fills with JSON lists. IsActive
            // and IsDeleted are Bool flags, and both deadlines are DateTime values.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = MySqlDbType.Binary, Size = 16, IsKey = true },
                new ColumnInfo { Name = "ProcessId", Type = MySqlDbType.Binary, Size = 16 },
                new ColumnInfo { Name = "AssignmentCode", Type = MySqlDbType.VarChar, Size = 2048 },
                new ColumnInfo { Name = "Name", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "Description", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "StatusState", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "Executor", Type = MySqlDbType.VarChar, Size = 256 },
                new ColumnInfo { Name = "Observers", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "Tags", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "IsActive", Type = MySqlDbType.Bool },
                new ColumnInfo { Name = "IsDeleted", Type = MySqlDbType.Bool },
                new ColumnInfo { Name = "DeadlineToStart", Type = MySqlDbType.DateTime },
                new ColumnInfo { Name = "DeadlineToComplete", Type = MySqlDbType.DateTime },
                new ColumnInfo { Name = "DateCreation", Type = MySqlDbType.DateTime },
                new ColumnInfo { Name = "TenantId", Type = MySqlDbType.VarChar, Size = 1024 },
            });
        }
    }
}
