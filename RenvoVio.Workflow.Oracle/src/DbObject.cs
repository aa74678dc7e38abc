using System;
using System.Linq;
using Oracle.ManagedDataAccess.Client;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.Oracle
{
    /// <summary>
    /// Oracle table object: names created unquoted (so stored upper-case) and quoted upper-case here,
    /// ":name" parameters typed by OracleDbType, Guids as RAW(16) in Guid.ToByteArray order,
    /// booleans as CHAR(1) '1'/'0'.
    /// </summary>
    public class DbObject<TEntity> : DbObjectBase<TEntity, ColumnInfo, OracleConnection, OracleTransaction, OracleParameter>
        where TEntity : IEntity, new()
    {
        static DbObject()
        {
            // Callers reuse one parameter name several times in a command; ODP.NET binds by
            // position unless told otherwise.
            OracleConfiguration.BindByName = true;
        }

        /// <param name="schemaName">Schema (user) of the table; null or empty for the connected user's</param>
        /// <param name="tableName">Table name as created</param>
        /// <param name="commandTimeout">Timeout of every command, in seconds</param>
        public DbObject(string schemaName, string tableName, int commandTimeout)
            : base(schemaName, tableName, commandTimeout)
        {
        }

        protected override string ParameterPrefix => ":";

        /// <summary>
        /// Quoted so that reserved words ("Order") pass, upper-cased so that the name is the one an
        /// unquoted CREATE made.
        /// </summary>
        protected override string QuoteIdentifier(string name) => $"\"{ColumnNameOf(name).Replace("\"", "\"\"")}\"";

        /// <summary>
        /// The name Oracle stores for a column: upper case, and LOCKFLAG for Lock, a reserved word.
        /// </summary>
        internal static string ColumnNameOf(string name) =>
            string.Equals(name, "Lock", StringComparison.OrdinalIgnoreCase) ? "LOCKFLAG" : name.ToUpperInvariant();

        protected override OracleParameter CreateParameter(string parameterName, ColumnInfo column, object value)
        {
            var parameter = new OracleParameter(parameterName, column.Type) { Value = value };
            if (column.Size > 0)
                parameter.Size = column.Size;
            return parameter;
        }

        /// <summary>
        /// A Guid is written as its ToByteArray bytes, a boolean as '1' or '0' in a CHAR column and
        /// as 1 or 0 in a numeric one.
        /// </summary>
        protected override object ToDbValue(ColumnInfo column, object value)
        {
            return value switch
            {
                Guid guid => guid.ToByteArray(),
                bool flag when column.Type == OracleDbType.Char => flag ? "1" : "0",
                bool flag => flag ? 1 : 0,
                _ => base.ToDbValue(column, value)
            };
        }

        /// <summary>
        /// Oracle returns unquoted names upper-case: a column is given to the entity under the name
        /// DBColumns declares for it.
        /// </summary>
        protected override string ToEntityKey(string columnName)
        {
            return DBColumns.FirstOrDefault(c => string.Equals(ColumnNameOf(c.Name), columnName, StringComparison.OrdinalIgnoreCase))?.Name ?? columnName;
        }

        /// <summary>
        /// RAW(16) comes back as bytes and CHAR(1) flags as text; both are turned back into the
        /// Guid and boolean they were written from.
        /// </summary>
        protected override object FromDbValue(string columnName, object value)
        {
            var column = DBColumns.FirstOrDefault(c => string.Equals(c.Name, columnName, StringComparison.OrdinalIgnoreCase));
            return value switch
            {
                byte[] { Length: 16 } bytes when column?.Type == OracleDbType.Raw => new Guid(bytes),
                string flag when column?.Type == OracleDbType.Char && column.Size == 1 => flag == "1",
                _ => base.FromDbValue(columnName, value)
            };
        }
    }
}
