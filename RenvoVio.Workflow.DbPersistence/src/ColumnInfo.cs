using System.Data;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.DbPersistence
{
    /// <summary>
    /// A column of a SQL Server table object; a column declared without a type is nvarchar.
    /// </summary>
    public class ColumnInfo : DbColumnInfo
    {
        public SqlDbType Type { get; set; } = SqlDbType.NVarChar;
    }
}
