/*
 * Maps workflowprocesstransitionhistory onto its entity: one row per recorded transition of a
 * process. Each row holds an executor and an actor, each by identity id and by name, the states
 * and activities it went from and to, its trigger and its timing.
 */
using MySqlConnector;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.MySQL.Tables
{
    /// <summary>
    /// Table object of `workflowprocesstransitionhistory`.
    /// </summary>
    public class WorkflowProcessTransitionHistory : DbObject<WorkflowProcessTransitionHistoryEntity>
    {
        public WorkflowProcessTransitionHistory(int commandTimeout) : base("workflowprocesstransitionhistory", commandTimeout)
        {
            // The four identity and name columns are 256-character VarChar, TransitionClassifier
            // is capped at 32, and state and activity names are LongText. StartTransitionTime and
            // TransitionTime are DateTime, and TransitionDuration is an Int64 kept beside them.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = MySqlDbType.Binary, Size = 16, IsKey = true },
                new ColumnInfo { Name = "ProcessId", Type = MySqlDbType.Binary, Size = 16 },
                new ColumnInfo { Name = "ExecutorIdentityId", Type = MySqlDbType.VarChar, Size = 256 },
                new ColumnInfo { Name = "ActorIdentityId", Type = MySqlDbType.VarChar, Size = 256 },
                new ColumnInfo { Name = "ExecutorName", Type = MySqlDbType.VarChar, Size = 256 },
                new ColumnInfo { Name = "ActorName", Type = MySqlDbType.VarChar, Size = 256 },
                new ColumnInfo { Name = "FromActivityName", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "ToActivityName", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "ToStateName", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "TransitionTime", Type = MySqlDbType.DateTime },
                new ColumnInfo { Name = "TransitionClassifier", Type = MySqlDbType.VarChar, Size = 32 },
                new ColumnInfo { Name = "IsFinalised", Type = MySqlDbType.Bool },
                new ColumnInfo { Name = "FromStateName", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "TriggerName", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "StartTransitionTime", Type = MySqlDbType.DateTime },
                new ColumnInfo { Name = "TransitionDuration", Type = MySqlDbType.Int64 },
                new ColumnInfo { Name = "TenantId", Type = MySqlDbType.VarChar, Size = 1024 },
            });
        }
    }
}
