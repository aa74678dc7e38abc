/*
 * Maps workflowprocessinstancestatus onto its entity: each row holds a Status code (Int16), a
 * 16-byte Lock, a RuntimeId and a SetTime.
 */
using MySqlConnector;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.MySQL.Tables
{
    /// <summary>
    /// Table object of `workflowprocessinstancestatus`.
    /// </summary>
    public class WorkflowProcessInstanceStatus : DbObject<WorkflowProcessInstanceStatusEntity>
    {
        public WorkflowProcessInstanceStatus(int commandTimeout) : base("workflowprocessinstancestatus", commandTimeout)
        {
            // RuntimeId has the 450-character size of the RuntimeId key of workflowruntime, so any
            // runtime key fits here unchanged.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = MySqlDbType.Binary, Size = 16, IsKey = true },
                new ColumnInfo { Name = "Status", Type = MySqlDbType.Int16 },
                new ColumnInfo { Name = "Lock", Type = MySqlDbType.Binary, Size = 16 },
                new ColumnInfo { Name = "RuntimeId", Type = MySqlDbType.VarChar, Size = 450 },
                new ColumnInfo { Name = "SetTime", Type = MySqlDbType.DateTime },
                new ColumnInfo { Name = "TenantId", Type = MySqlDbType.VarChar, Size = 1024 },
            });
        }
    }
}
