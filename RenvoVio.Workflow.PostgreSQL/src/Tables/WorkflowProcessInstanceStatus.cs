/*
 * Describes the WorkflowProcessInstanceStatus table to the DbObject base for
 * WorkflowProcessInstanceStatusEntity rows. It passes schema, table name and timeout to the base,
 * then fills DBColumns.
 */
using NpgsqlTypes;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.PostgreSQL.Tables
{
    /// <summary>
    /// Table object of "WorkflowProcessInstanceStatus".
    /// </summary>
    public class WorkflowProcessInstanceStatus : DbObject<WorkflowProcessInstanceStatusEntity>
    {
        public WorkflowProcessInstanceStatus(string schemaName, int commandTimeout) : base(schemaName, "WorkflowProcessInstanceStatus", commandTimeout)
        {
            // Status is stored as smallint, Lock as uuid and RuntimeId as varchar with Size 450.
            // Id, a uuid, is the only column flagged IsKey, and TenantId is capped at 1024.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = NpgsqlDbType.Uuid, IsKey = true },
                new ColumnInfo { Name = "Status", Type = NpgsqlDbType.Smallint },
                new ColumnInfo { Name = "Lock", Type = NpgsqlDbType.Uuid },
                new ColumnInfo { Name = "RuntimeId", Type = NpgsqlDbType.Varchar, Size = 450 },
                new ColumnInfo { Name = "SetTime", Type = NpgsqlDbType.Timestamp },
                new ColumnInfo { Name = "TenantId", Type = NpgsqlDbType.Varchar, Size = 1024 },
            });
        }
    }
}
