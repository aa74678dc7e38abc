using Oracle.ManagedDataAccess.Client;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.Oracle
{
    /// <summary>
    /// A column of an Oracle table object; a column declared without a type is nvarchar2.
    /// </summary>
    public class ColumnInfo : DbColumnInfo
    {
        public OracleDbType Type { get; set; } = OracleDbType.NVarchar2;
    }
}
