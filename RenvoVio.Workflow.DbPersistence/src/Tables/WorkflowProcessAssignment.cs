/*
 * Describes the WorkflowProcessAssignment table for WorkflowProcessAssignmentEntity rows. The base
 * receives schema, table name and command timeout, and the constructor registers fifteen columns.
 */
using System.Data;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.DbPersistence.Tables
{
    /// <summary>
    /// Table object of "WorkflowProcessAssignment".
    /// </summary>
    public class WorkflowProcessAssignment : DbObject<WorkflowProcessAssignmentEntity>
    {
        public WorkflowProcessAssignment(string schemaName, int commandTimeout) : base(schemaName, "WorkflowProcessAssignment", commandTimeout)
        {
            // Id is the key. AssignmentCode is capped at 450 characters and Executor at 256.
            // Observers and Tags are single NVARCHAR(MAX) text columns rather than separate
            // tables, so any list they hold has to be stored as text in one value. IsActive and
            // IsDeleted are Bit flags, and the two deadlines and DateCreation are DateTime2.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = SqlDbType.UniqueIdentifier, IsKey = true },
                new ColumnInfo { Name = "ProcessId", Type = SqlDbType.UniqueIdentifier },
                new ColumnInfo { Name = "AssignmentCode", Type = SqlDbType.NVarChar, Size = 450 },
                new ColumnInfo { Name = "Name", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "Description", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "StatusState", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "Executor", Type = SqlDbType.NVarChar, Size = 256 },
                new ColumnInfo { Name = "Observers", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "Tags", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "IsActive", Type = SqlDbType.Bit },
                new ColumnInfo { Name = "IsDeleted", Type = SqlDbType.Bit },
                new ColumnInfo { Name = "DeadlineToStart", Type = SqlDbType.DateTime2 },
                new ColumnInfo { Name = "DeadlineToComplete", Type = SqlDbType.DateTime2 },
                new ColumnInfo { Name = "DateCreation", Type = SqlDbType.DateTime2 },
                new ColumnInfo { Name = "TenantId", Type = SqlDbType.NVarChar, Size = 1024 },
            });
        }
    }
}
