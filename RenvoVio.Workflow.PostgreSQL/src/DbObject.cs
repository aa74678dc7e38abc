using System;
using Npgsql;
using NpgsqlTypes;
using RenvoVio.Workflow.Core.Entities;

namespace RenvoVio.Workflow.PostgreSQL
{
    /// <summary>
    /// PostgreSQL table object: quoted mixed-case names, "@name" parameters typed by NpgsqlDbType.
    /// </summary>
    public class DbObject<TEntity> : DbObjectBase<TEntity, ColumnInfo, NpgsqlConnection, NpgsqlTransaction, NpgsqlParameter>
        where TEntity : IEntity, new()
    {
        /// <param name="schemaName">Schema of the table; null or empty for the connection's search path</param>
        /// <param name="tableName">Table name as created, case preserved</param>
        /// <param name="commandTimeout">Timeout of every command, in seconds</param>
        public DbObject(string schemaName, string tableName, int commandTimeout)
            : base(schemaName, tableName, commandTimeout)
        {
        }

        protected override string QuoteIdentifier(string name) => $"\"{name.Replace("\"", "\"\"")}\"";

        protected override NpgsqlParameter CreateParameter(string parameterName, ColumnInfo column, object value)
        {
            var parameter = new NpgsqlParameter(parameterName, column.Type) { Value = value };
            if (column.Size > 0)
                parameter.Size = column.Size;
            return parameter;
        }

        /// <summary>
        /// Timestamp columns are "without time zone": Npgsql refuses UTC DateTimes for them, so the
        /// kind is dropped and the clock value is stored as it is.
        /// </summary>
        protected override object ToDbValue(ColumnInfo column, object value)
        {
            if (column.Type == NpgsqlDbType.Timestamp && value is DateTime dateTime && dateTime.Kind != DateTimeKind.Unspecified)
                return DateTime.SpecifyKind(dateTime, DateTimeKind.Unspecified);
            return base.ToDbValue(column, value);
        }
    }
}
