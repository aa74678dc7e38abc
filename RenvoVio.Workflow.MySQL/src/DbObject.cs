using System;
using System.Linq;
using MySqlConnector;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.MySQL
{
    /// <summary>
    /// MySQL table object: lower-case table names in the connection's database, back-quoted names,
    /// "@name" parameters typed by MySqlDbType, Guids as BINARY(16) in Guid.ToByteArray order.
    /// </summary>
    public class DbObject<TEntity> : DbObjectBase<TEntity, ColumnInfo, MySqlConnection, MySqlTransaction, MySqlParameter>
        where TEntity : IEntity, new()
    {
        /// <param name="tableName">Table name as created (lower case)</param>
        /// <param name="commandTimeout">Timeout of every command, in seconds</param>
        public DbObject(string tableName, int commandTimeout)
            : base(null, tableName, commandTimeout)
        {
        }

        protected override string QuoteIdentifier(string name) => $"`{name.Replace("`", "``")}`";

        protected override MySqlParameter CreateParameter(string parameterName, ColumnInfo column, object value)
        {
            var parameter = new MySqlParameter(parameterName, column.Type) { Value = value };
            if (column.Size > 0)
                parameter.Size = column.Size;
            return parameter;
        }

        /// <summary>
        /// A Guid is written as its ToByteArray bytes, whatever GuidFormat the connection has.
        /// </summary>
        protected override object ToDbValue(ColumnInfo column, object value)
        {
            if (value is Guid guid)
                return guid.ToByteArray();
            return base.ToDbValue(column, value);
        }

        /// <summary>
        /// A BINARY(16) column read without GuidFormat=LittleEndianBinary16 comes as bytes; they
        /// are turned back into the Guid they were written from.
        /// </summary>
        protected override object FromDbValue(string columnName, object value)
        {
            if (value is byte[] { Length: 16 } bytes &&
                DBColumns.Any(c => c.Type == MySqlDbType.Binary && string.Equals(c.Name, columnName, StringComparison.OrdinalIgnoreCase)))
                return new Guid(bytes);
            return base.FromDbValue(columnName, value);
        }
    }
}
