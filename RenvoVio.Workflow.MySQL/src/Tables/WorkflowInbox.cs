/*
 * Maps workflowinbox onto InboxEntity: each row pairs a ProcessId with an IdentityId, the
 * AddingDate and an AvailableCommands text.
 */
using MySqlConnector;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.MySQL.Tables
{
    /// <summary>
    /// Table object of `workflowinbox`.
    /// </summary>
    public class WorkflowInbox : DbObject<InboxEntity>
    {
        public WorkflowInbox(int commandTimeout) : base("workflowinbox", commandTimeout)
        {
            // IdentityId has the same 256-character VarChar as the identity columns of the
            // approval and transition history tables; AvailableCommands is LongText.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = MySqlDbType.Binary, Size = 16, IsKey = true },
                new ColumnInfo { Name = "ProcessId", Type = MySqlDbType.Binary, Size = 16 },
                new ColumnInfo { Name = "IdentityId", Type = MySqlDbType.VarChar, Size = 256 },
                new ColumnInfo { Name = "AddingDate", Type = MySqlDbType.DateTime },
                new ColumnInfo { Name = "AvailableCommands", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "TenantId", Type = MySqlDbType.VarChar, Size = 1024 },
            });
        }
    }
}
