using Microsoft.Data.SqlClient;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.DbPersistence
{
    /// <summary>
    /// SQL Server table object: [bracketed] names, "@name" parameters typed by SqlDbType.
    /// </summary>
    public class DbObject<TEntity> : DbObjectBase<TEntity, ColumnInfo, SqlConnection, SqlTransaction, SqlParameter>
        where TEntity : IEntity, new()
    {
        /// <param name="schemaName">Schema of the table; null or empty for the login's default schema</param>
        /// <param name="tableName">Table name as created</param>
        /// <param name="commandTimeout">Timeout of every command, in seconds</param>
        public DbObject(string schemaName, string tableName, int commandTimeout)
            : base(schemaName, tableName, commandTimeout)
        {
        }

        protected override string QuoteIdentifier(string name) => $"[{name.Replace("]", "]]")}]";

        protected override SqlParameter CreateParameter(string parameterName, ColumnInfo column, object value)
        {
            var parameter = new SqlParameter(parameterName, column.Type) { Value = value };
            if (column.Size != 0)
                parameter.Size = column.Size;
            return parameter;
        }
    }
}
