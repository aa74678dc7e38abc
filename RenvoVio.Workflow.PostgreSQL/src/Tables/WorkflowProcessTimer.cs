/*
 * Describes the WorkflowProcessTimer table to the DbObject base for WorkflowProcessTimerEntity
 * rows. It passes the schema name, table name and timeout to the base and then lists the columns
 * in DBColumns.
 */
using NpgsqlTypes;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.PostgreSQL.Tables
{
    /// <summary>
    /// Table object of "WorkflowProcessTimer".
    /// </summary>
    public class WorkflowProcessTimer : DbObject<WorkflowProcessTimerEntity>
    {
        public WorkflowProcessTimer(string schemaName, int commandTimeout) : base(schemaName, "WorkflowProcessTimer", commandTimeout)
        {
            // Ignore is a boolean column and NextExecutionDateTime a timestamp. Id is the key, and
            // TenantId is varchar with Size 1024.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = NpgsqlDbType.Uuid, IsKey = true },
                new ColumnInfo { Name = "ProcessId", Type = NpgsqlDbType.Uuid },
                new ColumnInfo { Name = "RootProcessId", Type = NpgsqlDbType.Uuid },
                new ColumnInfo { Name = "Name", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "NextExecutionDateTime", Type = NpgsqlDbType.Timestamp },
                new ColumnInfo { Name = "Ignore", Type = NpgsqlDbType.Boolean },
                new ColumnInfo { Name = "TenantId", Type = NpgsqlDbType.Varchar, Size = 1024 },
            });
        }
    }
}
