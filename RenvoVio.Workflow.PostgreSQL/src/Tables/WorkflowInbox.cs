/*
 * Describes the WorkflowInbox table to the generic DbObject base for InboxEntity rows. The
 * constructor passes the schema name, the table name and the command timeout to the base, then
 * appends one ColumnInfo per column to DBColumns.
 */
using NpgsqlTypes;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.PostgreSQL.Tables
{
    /// <summary>
    /// Table object of "WorkflowInbox".
    /// </summary>
    public class WorkflowInbox : DbObject<InboxEntity>
    {
        public WorkflowInbox(string schemaName, int commandTimeout) : base(schemaName, "WorkflowInbox", commandTimeout)
        {
            // Id is the only column flagged IsKey. IdentityId is capped at Size 256 and TenantId
            // at 1024, while AvailableCommands is text with no Size.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = NpgsqlDbType.Uuid, IsKey = true },
                new ColumnInfo { Name = "ProcessId", Type = NpgsqlDbType.Uuid },
                new ColumnInfo { Name = "IdentityId", Type = NpgsqlDbType.Varchar, Size = 256 },
                new ColumnInfo { Name = "AddingDate", Type = NpgsqlDbType.Timestamp },
                new ColumnInfo { Name = "AvailableCommands", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "TenantId", Type = NpgsqlDbType.Varchar, Size = 1024 },
            });
        }
    }
}
