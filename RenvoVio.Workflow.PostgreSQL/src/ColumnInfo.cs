using NpgsqlTypes;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.PostgreSQL
{
    /// <summary>
    /// A column of a PostgreSQL table object; a column declared without a type is varchar.
    /// </summary>
    public class ColumnInfo : DbColumnInfo
    {
        public NpgsqlDbType Type { get; set; } = NpgsqlDbType.Varchar;
    }
}
