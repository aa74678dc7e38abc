/*
 * Lists the columns of the global parameter table for the DbObject base: the key, the type, the
 * name, the value as text and the tenant.
 */
using NpgsqlTypes;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.PostgreSQL.Tables
{
    /// <summary>
    /// Table object of "WorkflowGlobalParameter".
    /// </summary>
    public class WorkflowGlobalParameter : DbObject<WorkflowGlobalParameterEntity>
    {
        /// <summary>
        /// The provider builds one instance with its SchemaName and GlobalCommandTimeout.
        /// </summary>
        public WorkflowGlobalParameter(string schemaName, int commandTimeout) : base(schemaName, "WorkflowGlobalParameter", commandTimeout)
        {
            // Type is limited to 512, Name to 256 and TenantId to 1024. Value is unbounded text,
            // and only Id is marked as key.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = NpgsqlDbType.Uuid, IsKey = true },
                new ColumnInfo { Name = "Type", Type = NpgsqlDbType.Varchar, Size = 512 },
                new ColumnInfo { Name = "Name", Type = NpgsqlDbType.Varchar, Size = 256 },
                new ColumnInfo { Name = "Value", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "TenantId", Type = NpgsqlDbType.Varchar, Size = 1024 },
            });
        }
    }
}
