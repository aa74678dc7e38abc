/*
 * Describes the WorkflowProcessInstancePersistence table to the DbObject base for
 * WorkflowProcessInstancePersistenceEntity rows. It passes schema, table name and timeout to the
 * base and then lists the columns in DBColumns.
 */
using NpgsqlTypes;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.PostgreSQL.Tables
{
    /// <summary>
    /// Table object of "WorkflowProcessInstancePersistence".
    /// </summary>
    public class WorkflowProcessInstancePersistence : DbObject<WorkflowProcessInstancePersistenceEntity>
    {
        public WorkflowProcessInstancePersistence(string schemaName, int commandTimeout) : base(schemaName, "WorkflowProcessInstancePersistence", commandTimeout)
        {
            // Id is the key. ParameterName and Value are text with no Size, and TenantId is
            // varchar with Size 1024.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = NpgsqlDbType.Uuid, IsKey = true },
                new ColumnInfo { Name = "ProcessId", Type = NpgsqlDbType.Uuid },
                new ColumnInfo { Name = "ParameterName", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "Value", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "TenantId", Type = NpgsqlDbType.Varchar, Size = 1024 },
            });
        }
    }
}
