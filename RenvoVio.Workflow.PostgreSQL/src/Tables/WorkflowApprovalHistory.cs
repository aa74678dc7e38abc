/*
 * Lists the columns of the approval history table for the DbObject base. The constructor passes
 * the schema, the table name and the command timeout to the base.
 */
using NpgsqlTypes;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.PostgreSQL.Tables
{
    /// <summary>
    /// Table object of "WorkflowApprovalHistory".
    /// </summary>
    public class WorkflowApprovalHistory : DbObject<WorkflowApprovalHistoryEntity>
    {
        /// <summary>
        /// The provider builds one instance with its SchemaName and GlobalCommandTimeout.
        /// </summary>
        public WorkflowApprovalHistory(string schemaName, int commandTimeout) : base(schemaName, "WorkflowApprovalHistory", commandTimeout)
        {
            // Id is the only column marked as key. Size is set only on the varchar columns
            // (IdentityId 256, TenantId 1024). TransitionTime is a timestamp without time zone,
            // and Sort is a bigint.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = NpgsqlDbType.Uuid, IsKey = true },
                new ColumnInfo { Name = "ProcessId", Type = NpgsqlDbType.Uuid },
                new ColumnInfo { Name = "IdentityId", Type = NpgsqlDbType.Varchar, Size = 256 },
                new ColumnInfo { Name = "AllowedTo", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "TransitionTime", Type = NpgsqlDbType.Timestamp },
                new ColumnInfo { Name = "Sort", Type = NpgsqlDbType.Bigint },
                new ColumnInfo { Name = "InitialState", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "DestinationState", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "TriggerName", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "Commentary", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "TenantId", Type = NpgsqlDbType.Varchar, Size = 1024 },
            });
        }
    }
}
