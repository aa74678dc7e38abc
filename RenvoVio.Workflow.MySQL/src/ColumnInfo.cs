using MySqlConnector;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.MySQL
{
    /// <summary>
    /// A column of a MySQL table object; a column declared without a type is varchar.
    /// </summary>
    public class ColumnInfo : DbColumnInfo
    {
        public MySqlDbType Type { get; set; } = MySqlDbType.VarChar;
    }
}
