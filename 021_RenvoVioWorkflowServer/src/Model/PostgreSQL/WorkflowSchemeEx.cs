/*
 * Maps the shared WorkflowScheme table with the server's extra scheme columns for PostgreSQL,
 * through the DbObject base class that receives the schema name, table name and command timeout.
 * It declares the same columns in the same order as the MySQL and Oracle mappings, with PostgreSQL
 * types and sizes.
 */
using NpgsqlTypes;
using RenvoVio.Workflow.PostgreSQL;
using RenvoVio.WorkflowServer.Model.Entity;

namespace RenvoVio.WorkflowServer.Model.PostgreSQL
{
    /// <summary>
    /// Code is the only column flagged IsKey, so the base class identifies rows by scheme code
    /// rather than by Id.
    /// </summary>
    public class WorkflowSchemeEx : DbObject<WorkflowSchemeExEntity>
    {
        /// <summary>
        /// The table name is fixed, so only the schema and timeout vary per instance. The columns
        /// are registered here, before any use of the object.
        /// </summary>
        public WorkflowSchemeEx(string schemaName, int commandTimeout) : base(schemaName, "WorkflowScheme", commandTimeout)
        {
            // Code is limited to 256 characters and TenantId to 1024. Scheme, Tags and DefaultForm
            // are Text with no size, and the four flags are Bit.
            DBColumns.AddRange(new[]
                   {
                        new ColumnInfo
                        {
                            // Id is mapped as Uuid but is not the key.
                            Name = "Id",
                            Type = NpgsqlDbType.Uuid
                        },
                        new ColumnInfo
                        {
                            Name = "Code",
                            Type = NpgsqlDbType.Varchar,
                            Size = 256,
                            IsKey = true
                        },
                        new ColumnInfo
                        {
                            Name = "TenantId",
                            Type = NpgsqlDbType.Varchar,
                            Size = 1024
                        },
                        new ColumnInfo
                        {
                            Name = "Scheme",
                            Type = NpgsqlDbType.Text
                        },
                        new ColumnInfo
                        {
                            Name = "DeleteFinalized",
                            Type = NpgsqlDbType.Bit
                        },
                        new ColumnInfo
                        {
                            Name = "DontFillIndox",
                            Type = NpgsqlDbType.Bit
                        },
                        new ColumnInfo
                        {
                            Name = "DontPreExecute",
                            Type = NpgsqlDbType.Bit
                        },
                        new ColumnInfo
                        {
                            Name = "Tags",
                            Type = NpgsqlDbType.Text
                        },
                        new ColumnInfo
                        {
                            Name = "AutoStart",
                            Type = NpgsqlDbType.Bit
                        },
                        new ColumnInfo
                        {
                            Name = "DefaultForm",
                            Type = NpgsqlDbType.Text
                        },
                    });
        }
    }
}
