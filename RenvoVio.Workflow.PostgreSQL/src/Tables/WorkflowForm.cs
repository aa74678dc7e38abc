/*
 * Lists the columns of the form table for the DbObject base: the key, the name and version, the
 * two times, the definition, an integer Lock and the tenant.
 */
using NpgsqlTypes;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.PostgreSQL.Tables
{
    /// <summary>
    /// Table object of "WorkflowForm".
    /// </summary>
    public class WorkflowForm : DbObject<WorkflowFormEntity>
    {
        /// <summary>
        /// The base receives the schema, the table name "WorkflowForm" and the command timeout.
        /// </summary>
        public WorkflowForm(string schemaName, int commandTimeout) : base(schemaName, "WorkflowForm", commandTimeout)
        {
            // Name is limited to 512 and TenantId to 1024. Definition is unbounded text, and
            // Version and Lock are integers.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = NpgsqlDbType.Uuid, IsKey = true },
                new ColumnInfo { Name = "Name", Type = NpgsqlDbType.Varchar, Size = 512 },
                new ColumnInfo { Name = "Version", Type = NpgsqlDbType.Integer },
                new ColumnInfo { Name = "CreationDate", Type = NpgsqlDbType.Timestamp },
                new ColumnInfo { Name = "UpdatedDate", Type = NpgsqlDbType.Timestamp },
                new ColumnInfo { Name = "Definition", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "Lock", Type = NpgsqlDbType.Integer },
                new ColumnInfo { Name = "TenantId", Type = NpgsqlDbType.Varchar, Size = 1024 },
            });
        }
    }
}
