/*
 * Describes the WorkflowProcessScheme table to the DbObject base for WorkflowProcessSchemeEntity
 * rows. The constructor gives the base the schema name, table name and command timeout, then
 * appends every column with its Npgsql type to DBColumns.
 */
using NpgsqlTypes;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.PostgreSQL.Tables
{
    /// <summary>
    /// Table object of "WorkflowProcessScheme".
    /// </summary>
    public class WorkflowProcessScheme : DbObject<WorkflowProcessSchemeEntity>
    {
        public WorkflowProcessScheme(string schemaName, int commandTimeout) : base(schemaName, "WorkflowProcessScheme", commandTimeout)
        {
            // DefiningParametersHash is varchar with Size 24, SchemeCode and RootSchemeCode 256,
            // and TenantId 1024. DefiningParameters, Scheme, AllowedActivities and
            // StartingTransition are text with no Size. Id is the sole key.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = NpgsqlDbType.Uuid, IsKey = true },
                new ColumnInfo { Name = "DefiningParameters", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "DefiningParametersHash", Type = NpgsqlDbType.Varchar, Size = 24 },
                new ColumnInfo { Name = "SchemeCode", Type = NpgsqlDbType.Varchar, Size = 256 },
                new ColumnInfo { Name = "Scheme", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "IsObsolete", Type = NpgsqlDbType.Boolean },
                new ColumnInfo { Name = "RootSchemeCode", Type = NpgsqlDbType.Varchar, Size = 256 },
                new ColumnInfo { Name = "RootSchemeId", Type = NpgsqlDbType.Uuid },
                new ColumnInfo { Name = "AllowedActivities", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "StartingTransition", Type = NpgsqlDbType.Text },
                new ColumnInfo { Name = "TenantId", Type = NpgsqlDbType.Varchar, Size = 1024 },
            });
        }
    }
}
