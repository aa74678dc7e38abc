/*
 * Describes the WorkflowProcessScheme table for WorkflowProcessSchemeEntity rows. The base gets
 * schema, table name and command timeout, and eleven columns are registered.
 */
using System.Data;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.DbPersistence.Tables
{
    /// <summary>
    /// Table object of "WorkflowProcessScheme".
    /// </summary>
    public class WorkflowProcessScheme : DbObject<WorkflowProcessSchemeEntity>
    {
        public WorkflowProcessScheme(string schemaName, int commandTimeout) : base(schemaName, "WorkflowProcessScheme", commandTimeout)
        {
            // Id is the key. SchemeCode and RootSchemeCode have the same 256-character size as the
            // Code key of WorkflowScheme. DefiningParametersHash is capped at 24 characters, while
            // Scheme, DefiningParameters, AllowedActivities and StartingTransition are
            // NVARCHAR(MAX). IsObsolete is a Bit flag.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = SqlDbType.UniqueIdentifier, IsKey = true },
                new ColumnInfo { Name = "DefiningParameters", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "DefiningParametersHash", Type = SqlDbType.NVarChar, Size = 24 },
                new ColumnInfo { Name = "SchemeCode", Type = SqlDbType.NVarChar, Size = 256 },
                new ColumnInfo { Name = "Scheme", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "IsObsolete", Type = SqlDbType.Bit },
                new ColumnInfo { Name = "RootSchemeCode", Type = SqlDbType.NVarChar, Size = 256 },
                new ColumnInfo { Name = "RootSchemeId", Type = SqlDbType.UniqueIdentifier },
                new ColumnInfo { Name = "AllowedActivities", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "StartingTransition", Type = SqlDbType.NVarChar, Size = -1 },
                new ColumnInfo { Name = "TenantId", Type = SqlDbType.NVarChar, Size = 1024 },
            });
        }
    }
}
