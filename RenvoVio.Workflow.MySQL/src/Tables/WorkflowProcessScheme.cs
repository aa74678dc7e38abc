/*
 * Maps workflowprocessscheme onto WorkflowProcessSchemeEntity. Each row holds a scheme text built
 * for one SchemeCode and set of DefiningParameters, an IsObsolete flag and a root scheme code and
 * id.
 */
using MySqlConnector;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.MySQL.Tables
{
    /// <summary>
    /// Table object of `workflowprocessscheme`.
    /// </summary>
    public class WorkflowProcessScheme : DbObject<WorkflowProcessSchemeEntity>
    {
        public WorkflowProcessScheme(int commandTimeout) : base("workflowprocessscheme", commandTimeout)
        {
            // DefiningParameters is LongText, with a separate 24-character DefiningParametersHash
            // beside it. RootSchemeCode has SchemeCode's 256-character size, and RootSchemeId is
            // 16-byte binary like Id.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = MySqlDbType.Binary, Size = 16, IsKey = true },
                new ColumnInfo { Name = "DefiningParameters", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "DefiningParametersHash", Type = MySqlDbType.VarChar, Size = 24 },
                new ColumnInfo { Name = "SchemeCode", Type = MySqlDbType.VarChar, Size = 256 },
                new ColumnInfo { Name = "Scheme", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "IsObsolete", Type = MySqlDbType.Bool },
                new ColumnInfo { Name = "RootSchemeCode", Type = MySqlDbType.VarChar, Size = 256 },
                new ColumnInfo { Name = "RootSchemeId", Type = MySqlDbType.Binary, Size = 16 },
                new ColumnInfo { Name = "AllowedActivities", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "StartingTransition", Type = MySqlDbType.LongText },
                new ColumnInfo { Name = "TenantId", Type = MySqlDbType.VarChar, Size = 1024 },
            });
        }
    }
}
