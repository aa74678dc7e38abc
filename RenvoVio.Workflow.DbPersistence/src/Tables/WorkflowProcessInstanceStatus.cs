/*
 * Describes the WorkflowProcessInstanceStatus table for WorkflowProcessInstanceStatusEntity rows,
 * handing schema, table name and command timeout to the base and listing six columns.
 */
using System.Data;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.DbPersistence.Tables
{
    /// <summary>
    /// Table object of "WorkflowProcessInstanceStatus".
    /// </summary>
    public class WorkflowProcessInstanceStatus : DbObject<WorkflowProcessInstanceStatusEntity>
    {
        public WorkflowProcessInstanceStatus(string schemaName, int commandTimeout) : base(schemaName, "WorkflowProcessInstanceStatus", commandTimeout)
        {
            // Status is a TinyInt, so only values 0 to 255 fit. Lock is a UniqueIdentifier, and
            // RuntimeId has the same 450-character size as the RuntimeId key of
            // WorkflowRuntimeTable.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = SqlDbType.UniqueIdentifier, IsKey = true },
                new ColumnInfo { Name = "Status", Type = SqlDbType.TinyInt },
                new ColumnInfo { Name = "Lock", Type = SqlDbType.UniqueIdentifier },
                new ColumnInfo { Name = "RuntimeId", Type = SqlDbType.NVarChar, Size = 450 },
                new ColumnInfo { Name = "SetTime", Type = SqlDbType.DateTime2 },
                new ColumnInfo { Name = "TenantId", Type = SqlDbType.NVarChar, Size = 1024 },
            });
        }
    }
}
