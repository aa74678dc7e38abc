/*
 * Describes the WorkflowProcessTransitionHistory table for WorkflowProcessTransitionHistoryEntity
 * rows, handing schema, table name and command timeout to the base and registering seventeen
 * columns.
 */
using System.Data;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.DbPersistence.Tables
{
    /// <summary>
    /// Table object of "WorkflowProcessTransitionHistory".
    /// </summary>
    public class WorkflowProcessTransitionHistory : DbObject<WorkflowProcessTransitionHistoryEntity>
    {
        /// <summary>
        /// The table name is fixed, while the schema and the timeout come from the caller, as in
        /// the other table objects.
        /// </summary>
        public WorkflowProcessTransitionHistory(string schemaName, int commandTimeout) : base(schemaName, "WorkflowProcessTransitionHistory", commandTimeout)
        {
            // Id is the only key. The executor and actor identity and name columns are capped at
            // 256 characters and TransitionClassifier at 32. The activity, state and trigger names
            // are NVARCHAR(MAX). TransitionDuration is a BigInt, and each transition has two
            // DateTime2 columns, StartTransitionTime and TransitionTime, plus the IsFinalised Bit
            // flag.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = SqlDbType.UniqueIdentifier, IsKey = true },
                new ColumnInfo { Name = "ProcessId", Type = SqlDbType.UniqueIdentifier },
                new ColumnInfo { Name = "ExecutorIdentityId", Type = SqlDbType.NVarChar, Size = 256 },
                new ColumnInfo { Name = "ActorIdentityId", Type = SqlDbType.NVarChar, Size = 256 },
                new ColumnInfo { Name = "ExecutorName", Type = SqlDbType.NVarChar, Size = 256 },
                new ColumnInfo { Name = "ActorName", Type = SqlDbType.NVarChar, Size = 256 },
                new ColumnInfo { Name = "FromActivityName", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "ToActivityName", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "ToStateName", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "TransitionTime", Type = SqlDbType.DateTime2 },
                new ColumnInfo { Name = "TransitionClassifier", Type = SqlDbType.NVarChar, Size = 32 },
                new ColumnInfo { Name = "IsFinalised", Type = SqlDbType.Bit },
                new ColumnInfo { Name = "FromStateName", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "TriggerName", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "StartTransitionTime", Type = SqlDbType.DateTime2 },
                new ColumnInfo { Name = "TransitionDuration", Type = SqlDbType.BigInt },
                new ColumnInfo { Name = "TenantId", Type = SqlDbType.NVarChar, Size = 1024 },
            });
        }
    }
}
