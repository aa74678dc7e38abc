/*
 * Describes the WORKFLOWPROCESSSCHEME table to its DbObject base and passes up the schema and
 * timeout that OracleProvider gives it.
 */
using Oracle.ManagedDataAccess.Client;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.Oracle.Tables
{
    /// <summary>
    /// Table object of "WORKFLOWPROCESSSCHEME".
    /// </summary>
    public class WorkflowProcessScheme : DbObject<WorkflowProcessSchemeEntity>
    {
        public WorkflowProcessScheme(string schemaName, int commandTimeout) : base(schemaName, "WORKFLOWPROCESSSCHEME", commandTimeout)
        {
            // Id is the only key, and RootSchemeId is a RAW like it. DefiningParameters, Scheme
            // and AllowedActivities are NCLOBs. DefiningParametersHash is limited to 24
            // characters, and SchemeCode and RootSchemeCode to 256. IsObsolete is a one-character
            // CHAR column, and StartingTransition is NVARCHAR2 of up to 2000 characters.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo { Name = "Id", Type = OracleDbType.Raw, IsKey = true },
                new ColumnInfo { Name = "DefiningParameters", Type = OracleDbType.NClob },
                new ColumnInfo { Name = "DefiningParametersHash", Type = OracleDbType.NVarchar2, Size = 24 },
                new ColumnInfo { Name = "SchemeCode", Type = OracleDbType.NVarchar2, Size = 256 },
                new ColumnInfo { Name = "Scheme", Type = OracleDbType.NClob },
                new ColumnInfo { Name = "IsObsolete", Type = OracleDbType.Char, Size = 1 },
                new ColumnInfo { Name = "RootSchemeCode", Type = OracleDbType.NVarchar2, Size = 256 },
                new ColumnInfo { Name = "RootSchemeId", Type = OracleDbType.Raw },
                new ColumnInfo { Name = "AllowedActivities", Type = OracleDbType.NClob },
                new ColumnInfo { Name = "StartingTransition", Type = OracleDbType.NVarchar2, Size = 2000 },
                new ColumnInfo { Name = "TenantId", Type = OracleDbType.NVarchar2, Size = 1024 },
            });
        }
    }
}
