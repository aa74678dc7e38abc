/*
 * Describes the WorkflowInbox table, whose rows map to InboxEntity, passing schema, table name and
 * command timeout to the base and listing six columns.
 */
using System.Data;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.DbPersistence.Tables
{
    /// <summary>
    /// Table object of "WorkflowInbox".
    /// </summary>
    public class WorkflowInbox : DbObject<InboxEntity>
    {
        public WorkflowInbox(string schemaName, int commandTimeout) : base(schemaName, "WorkflowInbox", commandTimeout)
        {
            // Id is the key column. IdentityId is capped at 256 characters, the same limit the
            // other tables give their identity columns, and AvailableCommands is NVARCHAR(MAX).
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = SqlDbType.UniqueIdentifier, IsKey = true },
                new ColumnInfo { Name = "ProcessId", Type = SqlDbType.UniqueIdentifier },
                new ColumnInfo { Name = "IdentityId", Type = SqlDbType.NVarChar, Size = 256 },
                new ColumnInfo { Name = "AddingDate", Type = SqlDbType.DateTime2 },
                new ColumnInfo { Name = "AvailableCommands", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "TenantId", Type = SqlDbType.NVarChar, Size = 1024 },
            });
        }
    }
}
