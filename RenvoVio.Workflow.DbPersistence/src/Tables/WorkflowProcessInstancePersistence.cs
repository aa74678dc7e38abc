/*
 * Describes the WorkflowProcessInstancePersistence table for
 * WorkflowProcessInstancePersistenceEntity rows, passing schema, table name and command timeout to
 * the base and listing five columns.
 */
using System.Data;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.DbPersistence.Tables
{
    /// <summary>
    /// Table object of "WorkflowProcessInstancePersistence".
    /// </summary>
    public class WorkflowProcessInstancePersistence : DbObject<WorkflowProcessInstancePersistenceEntity>
    {
        public WorkflowProcessInstancePersistence(string schemaName, int commandTimeout) : base(schemaName, "WorkflowProcessInstancePersistence", commandTimeout)
        {
            // Id is flagged IsKey, not ProcessId. ParameterName and Value are both NVARCHAR(MAX),
            // so neither has a length cap in this list.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = SqlDbType.UniqueIdentifier, IsKey = true },
                new ColumnInfo { Name = "ProcessId", Type = SqlDbType.UniqueIdentifier },
                new ColumnInfo { Name = "ParameterName", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "Value", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "TenantId", Type = SqlDbType.NVarChar, Size = 1024 },
            });
        }
    }
}
