/*
 * Describes the WorkflowRuntime table to the DbObject base for WorkflowRuntimeEntity rows. The
 * table name is passed to the base as the string WorkflowRuntime, which differs from the class
 * name.
 */
using NpgsqlTypes;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.PostgreSQL.Tables
{
    /// <summary>
    /// Table object of "WorkflowRuntime" (named apart from the engine's WorkflowRuntime class).
    /// </summary>
    public class WorkflowRuntimeTable : DbObject<WorkflowRuntimeEntity>
    {
        public WorkflowRuntimeTable(string schemaName, int commandTimeout) : base(schemaName, "WorkflowRuntime", commandTimeout)
        {
            // The key is RuntimeId, a varchar of Size 450, not a uuid Id, and no TenantId column
            // is declared. Lock is uuid, Status smallint and RestorerId varchar 450, and the three
            // timestamps are NextTimerTime, NextServiceTimerTime and LastAliveSignal.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "RuntimeId", Type = NpgsqlDbType.Varchar, Size = 450, IsKey = true },
                new ColumnInfo { Name = "Lock", Type = NpgsqlDbType.Uuid },
                new ColumnInfo { Name = "Status", Type = NpgsqlDbType.Smallint },
                new ColumnInfo { Name = "RestorerId", Type = NpgsqlDbType.Varchar, Size = 450 },
                new ColumnInfo { Name = "NextTimerTime", Type = NpgsqlDbType.Timestamp },
                new ColumnInfo { Name = "NextServiceTimerTime", Type = NpgsqlDbType.Timestamp },
                new ColumnInfo { Name = "LastAliveSignal", Type = NpgsqlDbType.Timestamp },
            });
        }
    }
}
