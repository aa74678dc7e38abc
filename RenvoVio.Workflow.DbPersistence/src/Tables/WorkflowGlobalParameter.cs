/*
 * Describes the WorkflowGlobalParameter table for WorkflowGlobalParameterEntity rows, passing
 * schema, table name and command timeout to the base and listing five columns.
 */
using System.Data;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.DbPersistence.Tables
{
    /// <summary>
    /// Table object of "WorkflowGlobalParameter".
    /// </summary>
    public class WorkflowGlobalParameter : DbObject<WorkflowGlobalParameterEntity>
    {
        public WorkflowGlobalParameter(string schemaName, int commandTimeout) : base(schemaName, "WorkflowGlobalParameter", commandTimeout)
        {
            // Id is the key. Type is capped at 512 characters and Name at 256, while Value has
            // Size -1 and so is NVARCHAR(MAX) with no length limit.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = SqlDbType.UniqueIdentifier, IsKey = true },
                new ColumnInfo { Name = "Type", Type = SqlDbType.NVarChar, Size = 512 },
                new ColumnInfo { Name = "Name", Type = SqlDbType.NVarChar, Size = 256 },
                new ColumnInfo { Name = "Value", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "TenantId", Type = SqlDbType.NVarChar, Size = 1024 },
            });
        }
    }
}
