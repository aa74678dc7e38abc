/*
 * Describes the WorkflowProcessTransitionHistory table to the DbObject base for
 * WorkflowProcessTransitionHistoryEntity rows. The constructor gives the base the schema name, the
 * table name and the command timeout. It then appends the columns to DBColumns, each with its
 * Npgsql type and, for varchar columns, a Size.
 */
using NpgsqlTypes;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.PostgreSQL.Tables
{
    /// <summary>
    /// Table object of "WorkflowProcessTransitionHistory".
    /// </summary>
    public class WorkflowProcessTransitionHistory : DbObject<WorkflowProcessTransitionHistoryEntity>
    {
        public WorkflowProcessTransitionHistory(string schemaName, int commandTimeout) : base(schemaName, "WorkflowProcessTransitionHistory", commandTimeout)
        {
            // The executor and actor identity and name columns are varchar 256,
            // TransitionClassifier is varchar 32 and TenantId 1024. TransitionDuration is bigint,
            // the only 64-bit integer column here. TransitionTime and StartTransitionTime are
            // separate timestamp columns. Id alone is the key.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = NpgsqlDbType.Uuid, IsKey = true },
                new ColumnInfo { Name = "ProcessId", Type = NpgsqlDbType.Uuid },
                new ColumnInfo { Name = "ExecutorIdentityId", Type = NpgsqlDbType.Varchar, Size = 256 },
                new ColumnInfo { Name = "ActorIdentityId", Type = NpgsqlDbType.Varchar, Size = 256 },
                new ColumnInfo { Name = "ExecutorName", Type = NpgsqlDbType.Varchar, Size = 256 },
                new ColumnInfo { Name = "ActorName", Type = NpgsqlDbType.Varchar, Size = 256 },
                new ColumnInfo { Name = "FromActivityName", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "ToActivityName", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "ToStateName", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "TransitionTime", Type = NpgsqlDbType.Timestamp },
                new ColumnInfo { Name = "TransitionClassifier", Type = NpgsqlDbType.Varchar, Size = 32 },
                new ColumnInfo { Name = "IsFinalised", Type = NpgsqlDbType.Boolean },
                new ColumnInfo { Name = "FromStateName", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "TriggerName", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "StartTransitionTime", Type = NpgsqlDbType.Timestamp },
                new ColumnInfo { Name = "TransitionDuration", Type = NpgsqlDbType.Bigint },
                new ColumnInfo { Name = "TenantId", Type = NpgsqlDbType.Varchar, Size = 1024 },
            });
        }
    }
}
