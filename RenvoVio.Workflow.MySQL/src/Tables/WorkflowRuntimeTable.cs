/*
 * Maps workflowruntime onto WorkflowRuntimeEntity: one row per runtime, keyed by its text
 * RuntimeId rather than a binary Id. Each row also holds its Lock, Status, next timer times and
 * LastAliveSignal.
 */
using MySqlConnector;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.MySQL.Tables
{
    /// <summary>
    /// Table object of `workflowruntime` (named apart from the engine's WorkflowRuntime class).
    /// </summary>
    public class WorkflowRuntimeTable : DbObject<WorkflowRuntimeEntity>
    {
        public WorkflowRuntimeTable(int commandTimeout) : base("workflowruntime", commandTimeout)
        {
            // Unlike the other MySQL table classes, this one declares no TenantId column. The
            // 450-character key size is shared by RestorerId and by RuntimeId in
            // workflowprocessinstancestatus.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "RuntimeId", Type = MySqlDbType.VarChar, Size = 450, IsKey = true },
                new ColumnInfo { Name = "Lock", Type = MySqlDbType.Binary, Size = 16 },
                new ColumnInfo { Name = "Status", Type = MySqlDbType.Int16 },
                new ColumnInfo { Name = "RestorerId", Type = MySqlDbType.VarChar, Size = 450 },
                new ColumnInfo { Name = "NextTimerTime", Type = MySqlDbType.DateTime },
                new ColumnInfo { Name = "NextServiceTimerTime", Type = MySqlDbType.DateTime },
                new ColumnInfo { Name = "LastAliveSignal", Type = MySqlDbType.DateTime },
            });
        }
    }
}
