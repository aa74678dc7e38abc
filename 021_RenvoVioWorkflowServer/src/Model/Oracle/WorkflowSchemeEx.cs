using RenvoVio.Workflow.Oracle;
using RenvoVio.WorkflowServer.Model.Entity;
using Oracle.ManagedDataAccess.Client;

namespace RenvoVio.WorkflowServer.Model.Oracle;

/// <summary>
/// Maps the shared WorkflowScheme table with the server's extra scheme columns. Code, not Id, is
/// the key, so lookups and updates go by scheme code. Flags are stored as a Byte.
/// </summary>
public class WorkflowSchemeEx : DbObject<WorkflowSchemeExEntity>
{
    public WorkflowSchemeEx(string schemaName, int commandTimeout) : base(schemaName, "WorkflowScheme", commandTimeout)
    {
        DBColumns.AddRange(new[]
            {
                new ColumnInfo {Name = "Id", Type = OracleDbType.Raw},
                new ColumnInfo {Name = "Code", IsKey = true},
                new ColumnInfo {Name = "TenantId"},
                new ColumnInfo {Name = "Scheme", Type = OracleDbType.NClob},
                new ColumnInfo {Name = "DeleteFinalized", Type = OracleDbType.Byte},
                new ColumnInfo {Name = "DontFillIndox", Type = OracleDbType.Byte},
                new ColumnInfo {Name = "DontPreExecute", Type = OracleDbType.Byte},
                new ColumnInfo {Name = "Tags", Type = OracleDbType.NClob},
                new ColumnInfo {Name = "AutoStart", Type = OracleDbType.Byte},
                new ColumnInfo {Name = "DefaultForm", Type = OracleDbType.NClob}
            }
        );
    }
}
