/*
 * Describes the WorkflowProcessAssignment table to the DbObject base for
 * WorkflowProcessAssignmentEntity rows. The constructor first hands the schema name, table name
 * and command timeout to the base. It then fills DBColumns, so the column list is complete once
 * construction returns.
 */
using NpgsqlTypes;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.PostgreSQL.Tables
{
    /// <summary>
    /// Table object of "WorkflowProcessAssignment".
    /// </summary>
    public class WorkflowProcessAssignment : DbObject<WorkflowProcessAssignmentEntity>
    {
        public WorkflowProcessAssignment(string schemaName, int commandTimeout) : base(schemaName, "WorkflowProcessAssignment", commandTimeout)
        {
            // Id alone carries IsKey, and ProcessId is a plain uuid column with no key flag. The
            // varchar columns carry a Size: AssignmentCode 2048, Executor 256 and TenantId 1024.
            // The text columns such as Observers, Tags and StatusState have none.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = NpgsqlDbType.Uuid, IsKey = true },
                new ColumnInfo { Name = "ProcessId", Type = NpgsqlDbType.Uuid },
                new ColumnInfo { Name = "AssignmentCode", Type = NpgsqlDbType.Varchar, Size = 2048 },
                new ColumnInfo { Name = "Name", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "Description", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "StatusState", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "Executor", Type = NpgsqlDbType.Varchar, Size = 256 },
                new ColumnInfo { Name = "Observers", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "Tags", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "IsActive", Type = NpgsqlDbType.Boolean },
                new ColumnInfo { Name = "IsDeleted", Type = NpgsqlDbType.Boolean },
                new ColumnInfo { Name = "DeadlineToStart", Type = NpgsqlDbType.Timestamp },
                new ColumnInfo { Name = "DeadlineToComplete", Type = NpgsqlDbType.Timestamp },
                new ColumnInfo { Name = "DateCreation", Type = NpgsqlDbType.Timestamp },
                new ColumnInfo { Name = "TenantId", Type = NpgsqlDbType.Varchar, Size = 1024 },
            });
        }
    }
}
