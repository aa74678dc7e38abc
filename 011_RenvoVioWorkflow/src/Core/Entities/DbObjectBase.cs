using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Core.Entities
{
    /// <summary>
    /// Table object of a SQL persistence provider: reads rows into entities and writes entities by
    /// their DBColumns. Only quoting, parameter creation and value conversion depend on the
    /// database, so each provider's DbObject&lt;TEntity&gt; derives from this class with its driver types.
    /// </summary>
    public abstract class DbObjectBase<TEntity, TColumn, TConnection, TTransaction, TParameter>
        where TEntity : IEntity, new()
        where TColumn : DbColumnInfo
        where TConnection : DbConnection
        where TTransaction : DbTransaction
        where TParameter : DbParameter
    {
        /// <param name="schemaName">Schema of the table; null or empty for the connection's default</param>
        /// <param name="tableName">Bare table name</param>
        /// <param name="commandTimeout">Timeout of every command, in seconds</param>
        protected DbObjectBase(string schemaName, string tableName, int commandTimeout)
        {
            SchemaName = schemaName;
            DbTableName = tableName;
            CommandTimeout = commandTimeout;
        }

        /// <summary>
        /// Columns read and written; a column missing here is neither inserted nor updated.
        /// </summary>
        public List<TColumn> DBColumns { get; } = new List<TColumn>();

        /// <summary>
        /// Bare table name.
        /// </summary>
        public string DbTableName { get; }

        public string SchemaName { get; }

        public int CommandTimeout { get; }

        /// <summary>
        /// Quoted table name, qualified by the schema when one is set; use it in SQL text.
        /// </summary>
        public virtual string ObjectName => string.IsNullOrEmpty(SchemaName)
            ? QuoteIdentifier(DbTableName)
            : $"{QuoteIdentifier(SchemaName)}.{QuoteIdentifier(DbTableName)}";

        /// <summary>
        /// Prefix of parameter placeholders in SQL text ("@" or ":").
        /// </summary>
        protected virtual string ParameterPrefix => "@";

        /// <summary>
        /// Quotes a table, schema or column name in the database's syntax.
        /// </summary>
        protected abstract string QuoteIdentifier(string name);

        /// <summary>
        /// Creates the parameter of a column with the value already converted by ToDbValue.
        /// </summary>
        protected abstract TParameter CreateParameter(string parameterName, TColumn column, object value);

        /// <summary>
        /// Converts an entity value into the value the driver stores; null becomes DBNull.
        /// </summary>
        protected virtual object ToDbValue(TColumn column, object value) => value ?? DBNull.Value;

        /// <summary>
        /// Converts a value read from the database into the value passed to IEntity.SetValue.
        /// </summary>
        protected virtual object FromDbValue(string columnName, object value) => value;

        /// <summary>
        /// The entity key of a column the reader returns, for databases that fold unquoted names (Oracle).
        /// </summary>
        protected virtual string ToEntityKey(string columnName) => columnName;

        /// <summary>
        /// Runs the query and fills one entity per row. Only the columns the reader returns are set,
        /// so a query of some columns gives entities with the others left at their defaults.
        /// </summary>
        public async Task<TEntity[]> SelectAsync(TConnection connection, string commandText, params TParameter[] parameters)
        {
            await OpenAsync(connection).ConfigureAwait(false);
            await using var command = CreateCommand(connection, commandText, null, parameters);
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);

            var result = new List<TEntity>();
            var names = Enumerable.Range(0, reader.FieldCount).Select(i => ToEntityKey(reader.GetName(i))).ToArray();
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                var entity = new TEntity();
                for (int i = 0; i < names.Length; i++)
                {
                    object value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    entity.SetValue(names[i], FromDbValue(names[i], value));
                }

                result.Add(entity);
            }

            return result.ToArray();
        }

        public Task<TEntity[]> SelectAllAsync(TConnection connection)
        {
            return SelectAsync(connection, $"SELECT * FROM {ObjectName}");
        }

        /// <summary>
        /// Returns the row with the key, or default when there is none.
        /// </summary>
        public async Task<TEntity> SelectByKeyAsync(TConnection connection, object key)
        {
            var keyColumn = GetKeyColumn();
            var parameter = CreateParameter("key", keyColumn, ToDbValue(keyColumn, key));
            var rows = await SelectAsync(connection,
                $"SELECT * FROM {ObjectName} WHERE {QuoteIdentifier(keyColumn.Name)} = {ParameterPrefix}key",
                parameter).ConfigureAwait(false);
            return rows.FirstOrDefault();
        }

        /// <summary>
        /// Inserts the entity's values of every non-virtual column; returns the rows inserted.
        /// </summary>
        public Task<int> InsertAsync(TConnection connection, TEntity entity, TTransaction transaction = null)
        {
            var columns = DBColumns.Where(c => !c.IsVirtual).ToList();
            var parameters = columns.Select((c, i) => CreateParameter($"p{i}", c, ToDbValue(c, entity.GetValue(c.Name)))).ToArray();
            string commandText = $"INSERT INTO {ObjectName} ({string.Join(", ", columns.Select(c => QuoteIdentifier(c.Name)))}) " +
                                 $"VALUES ({string.Join(", ", columns.Select((_, i) => $"{ParameterPrefix}p{i}"))})";
            return ExecuteCommandNonQueryAsync(connection, commandText, transaction, parameters);
        }

        /// <summary>
        /// Updates the non-virtual, non-key columns of the row with the entity's key; returns the rows updated.
        /// </summary>
        public Task<int> UpdateAsync(TConnection connection, TEntity entity, TTransaction transaction = null)
        {
            var keyColumn = GetKeyColumn();
            var columns = DBColumns.Where(c => !c.IsVirtual && !c.IsKey).ToList();
            var parameters = columns.Select((c, i) => CreateParameter($"p{i}", c, ToDbValue(c, entity.GetValue(c.Name))))
                .Append(CreateParameter("key", keyColumn, ToDbValue(keyColumn, entity.GetValue(keyColumn.Name))))
                .ToArray();
            string commandText = $"UPDATE {ObjectName} SET {string.Join(", ", columns.Select((c, i) => $"{QuoteIdentifier(c.Name)} = {ParameterPrefix}p{i}"))} " +
                                 $"WHERE {QuoteIdentifier(keyColumn.Name)} = {ParameterPrefix}key";
            return ExecuteCommandNonQueryAsync(connection, commandText, transaction, parameters);
        }

        /// <summary>
        /// Deletes the row with the key; returns the rows deleted.
        /// </summary>
        public Task<int> DeleteAsync(TConnection connection, object key, TTransaction transaction = null)
        {
            var keyColumn = GetKeyColumn();
            var parameter = CreateParameter("key", keyColumn, ToDbValue(keyColumn, key));
            return ExecuteCommandNonQueryAsync(connection,
                $"DELETE FROM {ObjectName} WHERE {QuoteIdentifier(keyColumn.Name)} = {ParameterPrefix}key",
                transaction, parameter);
        }

        public Task<int> ExecuteCommandNonQueryAsync(TConnection connection, string commandText, params TParameter[] parameters)
        {
            return ExecuteCommandNonQueryAsync(connection, commandText, null, parameters);
        }

        /// <summary>
        /// Runs the command, inside the transaction when one is given; returns the rows affected.
        /// </summary>
        public async Task<int> ExecuteCommandNonQueryAsync(TConnection connection, string commandText, TTransaction transaction,
            params TParameter[] parameters)
        {
            await OpenAsync(connection).ConfigureAwait(false);
            await using var command = CreateCommand(connection, commandText, transaction, parameters);
            return await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the command and returns the first column of the first row, or null when there is no row.
        /// </summary>
        public async Task<object> ExecuteCommandScalarAsync(TConnection connection, string commandText, params TParameter[] parameters)
        {
            await OpenAsync(connection).ConfigureAwait(false);
            await using var command = CreateCommand(connection, commandText, null, parameters);
            return await command.ExecuteScalarAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// The key column; a table object without one cannot select, update or delete by key.
        /// </summary>
        protected TColumn GetKeyColumn()
        {
            return DBColumns.FirstOrDefault(c => c.IsKey)
                   ?? throw new InvalidOperationException($"Table {DbTableName} has no key column");
        }

        /// <summary>
        /// Connections may be handed over closed (OpenConnection does not open them), so each
        /// command opens its connection when needed and leaves it open for the caller to dispose.
        /// </summary>
        private static async Task OpenAsync(TConnection connection)
        {
            if (connection.State != ConnectionState.Open)
                await connection.OpenAsync().ConfigureAwait(false);
        }

        private DbCommand CreateCommand(TConnection connection, string commandText, TTransaction transaction,
            TParameter[] parameters)
        {
            var command = connection.CreateCommand();
            command.CommandText = commandText;
            command.CommandTimeout = CommandTimeout;
            command.Transaction = transaction;
            if (parameters != null)
                command.Parameters.AddRange(parameters);
            return command;
        }
    }
}
