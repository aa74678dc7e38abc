/*
 * Maps workflowglobalparameter onto WorkflowGlobalParameterEntity: a named value of a given Type,
 * one row per parameter, keyed by a 16-byte binary Id.
 */
using MySqlConnector;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.MySQL.Tables
{
    /// <summary>
    /// Table object of `workflowglobalparameter`.
    /// </summary>
    public class WorkflowGlobalParameter : DbObject<WorkflowGlobalParameterEntity>
    {
        public WorkflowGlobalParameter(int commandTimeout) : base("workflowglobalparameter", commandTimeout)
        {
            // Type is capped at 512 characters and Name at 256, while Value is LongText with no
            // Size, so long values fit.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = MySqlDbType.Binary, Size = 16, IsKey = true },
                new ColumnInfo { Name = "Type", Type = MySqlDbType.VarChar, Size = 512 },
                new ColumnInfo { Name = "Name", Type = MySqlDbType.VarChar, Size = 256 },
                new ColumnInfo { Name = "Value", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "TenantId", Type = MySqlDbType.VarChar, Size = 1024 },
            });
        }
    }
}
