/*
 * Maps workflowprocessinstancepersistence onto its entity: each row holds a ParameterName and its
 * Value for the process in ProcessId.
 */
using MySqlConnector;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.MySQL.Tables
{
    /// <summary>
    /// Table object of `workflowprocessinstancepersistence`.
    /// </summary>
    public class WorkflowProcessInstancePersistence : DbObject<WorkflowProcessInstancePersistenceEntity>
    {
        public WorkflowProcessInstancePersistence(int commandTimeout) : base("workflowprocessinstancepersistence", commandTimeout)
        {
            // ParameterName and Value are both LongText without a Size. The key is the row's own
            // Id, not ProcessId.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = MySqlDbType.Binary, Size = 16, IsKey = true },
                new ColumnInfo { Name = "ProcessId", Type = MySqlDbType.Binary, Size = 16 },
                new ColumnInfo { Name = "ParameterName", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "Value", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "TenantId", Type = MySqlDbType.VarChar, Size = 1024 },
            });
        }
    }
}
