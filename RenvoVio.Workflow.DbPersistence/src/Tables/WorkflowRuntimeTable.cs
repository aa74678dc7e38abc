/*
 * Describes the WorkflowRuntime table for WorkflowRuntimeEntity rows, passing schema, table name
 * and command timeout to the base and listing seven columns.
 */
using System.Data;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.DbPersistence.Tables
{
    /// <summary>
    /// Table object of "WorkflowRuntime" (named apart from the engine's WorkflowRuntime class).
    /// </summary>
    public class WorkflowRuntimeTable : DbObject<WorkflowRuntimeEntity>
    {
        public WorkflowRuntimeTable(string schemaName, int commandTimeout) : base(schemaName, "WorkflowRuntime", commandTimeout)
        {
            // Unlike the Guid-keyed tables, the key here is the RuntimeId string of 450
            // characters, and there is no TenantId column. Status is a TinyInt and Lock a
            // UniqueIdentifier.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "RuntimeId", Type = SqlDbType.NVarChar, Size = 450, IsKey = true },
                new ColumnInfo { Name = "Lock", Type = SqlDbType.UniqueIdentifier },
                new ColumnInfo { Name = "Status", Type = SqlDbType.TinyInt },
                new ColumnInfo { Name = "RestorerId", Type = SqlDbType.NVarChar, Size = 450 },
                new ColumnInfo { Name = "NextTimerTime", Type = SqlDbType.DateTime2 },
                new ColumnInfo { Name = "NextServiceTimerTime", Type = SqlDbType.DateTime2 },
                new ColumnInfo { Name = "LastAliveSignal", Type = SqlDbType.DateTime2 },
            });
        }
    }
}
