/*
 * Maps the workflowform table onto WorkflowFormEntity: each form is keyed by a 16-byte binary Id
 * and carries a Name, a numeric Version and its Definition text.
 */
using MySqlConnector;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.MySQL.Tables
{
    /// <summary>
    /// Table object of `workflowform`.
    /// </summary>
    public class WorkflowForm : DbObject<WorkflowFormEntity>
    {
        public WorkflowForm(int commandTimeout) : base("workflowform", commandTimeout)
        {
            // Lock here is an Int32, unlike the 16-byte binary Lock of
            // workflowprocessinstancestatus and workflowruntime; Definition is LongText and takes
            // no Size.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = MySqlDbType.Binary, Size = 16, IsKey = true },
                new ColumnInfo { Name = "Name", Type = MySqlDbType.VarChar, Size = 512 },
                new ColumnInfo { Name = "Version", Type = MySqlDbType.Int32 },
                new ColumnInfo { Name = "CreationDate", Type = MySqlDbType.DateTime },
                new ColumnInfo { Name = "UpdatedDate", Type = MySqlDbType.DateTime },
                new ColumnInfo { Name = "Definition", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "Lock", Type = MySqlDbType.Int32 },
                new ColumnInfo { Name = "TenantId", Type = MySqlDbType.VarChar, Size = 1024 },
            });
        }
    }
}
