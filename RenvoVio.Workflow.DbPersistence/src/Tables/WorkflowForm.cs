/*
 * Describes the WorkflowForm table for WorkflowFormEntity rows, passing schema, table name and
 * command timeout to the base and listing eight columns.
 */
using System.Data;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.DbPersistence.Tables
{
    /// <summary>
    /// Table object of "WorkflowForm".
    /// </summary>
    public class WorkflowForm : DbObject<WorkflowFormEntity>
    {
        public WorkflowForm(string schemaName, int commandTimeout) : base(schemaName, "WorkflowForm", commandTimeout)
        {
            // Id alone is flagged IsKey. Definition has Size -1 (NVARCHAR(MAX)) while Name is
            // capped at 512 characters. Version and Lock are plain Int columns.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = SqlDbType.UniqueIdentifier, IsKey = true },
                new ColumnInfo { Name = "Name", Type = SqlDbType.NVarChar, Size = 512 },
                new ColumnInfo { Name = "Version", Type = SqlDbType.Int },
                new ColumnInfo { Name = "CreationDate", Type = SqlDbType.DateTime2 },
                new ColumnInfo { Name = "UpdatedDate", Type = SqlDbType.DateTime2 },
                new ColumnInfo { Name = "Definition", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "Lock", Type = SqlDbType.Int },
                new ColumnInfo { Name = "TenantId", Type = SqlDbType.NVarChar, Size = 1024 },
            });
        }
    }
}
