using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Oracle.ManagedDataAccess.Client;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Oracle
{
    /// <summary>
    /// Global parameters (WorkflowGlobalParameter): values stored as JSON under a type and a name.
    /// The plain members work on the parameters that are not tenant specific (TenantId null), the
    /// tenant members on those of the tenant of the key or scope, matched exactly.
    /// </summary>
    public partial class OracleProvider
    {
        /// <summary>
        /// Sort fields that name a column; any other field sorts by that property of the stored JSON value.
        /// </summary>
        private static readonly string[] GlobalParameterSortColumns = { "Id", "Type", "Name", "Value", "TenantId" };

        #region Global parameters

        public Task<T> LoadGlobalParameterAsync<T>(string type, string name)
        {
            return LoadGlobalParameterValueAsync<T>(null, type, name);
        }

        public async Task<List<T>> LoadGlobalParametersAsync<T>(string type, Sorting sort = null)
        {
            var rows = await SelectGlobalParametersAsync(null, type, sort, null).ConfigureAwait(false);
            return rows.Select(row => DeserializeGlobalParameter<T>(row.Value)).ToList();
        }

        public Task SaveGlobalParameterAsync<T>(string type, string name, T value)
        {
            return SaveGlobalParameterValueAsync(null, type, name, value);
        }

        public Task DeleteGlobalParametersAsync(string type, string name = null)
        {
            return DeleteGlobalParameterRowsAsync(null, type, name);
        }

        #endregion

        #region Tenant global parameters

        public Task<T> LoadTenantGlobalParameterAsync<T>(TenantGlobalParameterKey key)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));

            return LoadGlobalParameterValueAsync<T>(key.TenantId, key.Type, key.Name);
        }

        public async Task<List<T>> LoadTenantGlobalParametersAsync<T>(TenantGlobalParameterScope scope, Sorting sort = null)
        {
            if (scope == null)
                throw new ArgumentNullException(nameof(scope));

            var rows = await SelectGlobalParametersAsync(scope.TenantId, scope.Type, sort, null).ConfigureAwait(false);
            return rows.Select(row => DeserializeGlobalParameter<T>(row.Value)).ToList();
        }

        public async Task<Dictionary<string, T>> LoadTenantGlobalParametersWithNamesAsync<T>(TenantGlobalParameterScope scope, Sorting sort = null)
        {
            if (scope == null)
                throw new ArgumentNullException(nameof(scope));

            var rows = await SelectGlobalParametersAsync(scope.TenantId, scope.Type, sort, null).ConfigureAwait(false);
            return rows.ToDictionary(row => row.Name, row => DeserializeGlobalParameter<T>(row.Value));
        }

        public async Task<PagedResponse<T>> LoadTenantGlobalParametersWithPagingAsync<T>(TenantGlobalParameterScope scope, Paging paging, Sorting sort = null)
        {
            if (scope == null)
                throw new ArgumentNullException(nameof(scope));

            var rows = await SelectGlobalParametersAsync(scope.TenantId, scope.Type, sort, paging).ConfigureAwait(false);

            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            await using var count = CreateCommand(connection,
                $"SELECT COUNT(*) FROM {WorkflowGlobalParameter.ObjectName} WHERE Type = :type AND {NullSafeEquals("TenantId", "tenantId")}",
                VarcharParameter("type", scope.Type),
                VarcharParameter("tenantId", scope.TenantId));

            return new PagedResponse<T>
            {
                Data = rows.Select(row => DeserializeGlobalParameter<T>(row.Value)).ToList(),
                Count = Convert.ToInt32(await count.ExecuteScalarAsync().ConfigureAwait(false))
            };
        }

        public Task SaveTenantGlobalParameterAsync<T>(TenantGlobalParameterKey key, T value)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));

            return SaveGlobalParameterValueAsync(key.TenantId, key.Type, key.Name, value);
        }

        public Task DeleteTenantGlobalParameterAsync(TenantGlobalParameterKey key)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));

            return DeleteGlobalParameterRowsAsync(key.TenantId, key.Type, key.Name);
        }

        public Task DeleteTenantGlobalParametersAsync(TenantGlobalParameterScope scope)
        {
            if (scope == null)
                throw new ArgumentNullException(nameof(scope));

            return DeleteGlobalParameterRowsAsync(scope.TenantId, scope.Type, null);
        }

        #endregion

        #region Storage

        private async Task<T> LoadGlobalParameterValueAsync<T>(string tenantId, string type, string name)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            await using var command = CreateCommand(connection,
                $"SELECT Value FROM {WorkflowGlobalParameter.ObjectName} " +
                $"WHERE Type = :type AND Name = :name AND {NullSafeEquals("TenantId", "tenantId")} FETCH FIRST 1 ROWS ONLY",
                VarcharParameter("type", type),
                VarcharParameter("name", name),
                VarcharParameter("tenantId", tenantId));

            return await command.ExecuteScalarAsync().ConfigureAwait(false) is string value
                ? DeserializeGlobalParameter<T>(value)
                : default;
        }

        /// <summary>
        /// The names and JSON values of the parameters of the type, in the order of the sorting
        /// (by name without one), one page when paging is given.
        /// </summary>
        private async Task<List<(string Name, string Value)>> SelectGlobalParametersAsync(string tenantId, string type, Sorting sort, Paging paging)
        {
            var parameters = new List<OracleParameter>();
            var sql = GlobalParametersQuery(tenantId, type, sort, paging, parameters);

            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            await using var command = CreateCommand(connection, sql, parameters.ToArray());
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);

            var rows = new List<(string Name, string Value)>();
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                rows.Add((reader.GetString(0), reader.GetString(1)));
            }

            return rows;
        }

        /// <summary>
        /// The query of SelectGlobalParametersAsync; its parameters are added to parameters.
        /// </summary>
        internal string GlobalParametersQuery(string tenantId, string type, Sorting sort, Paging paging, List<OracleParameter> parameters)
        {
            parameters.Add(VarcharParameter("type", type));
            parameters.Add(VarcharParameter("tenantId", tenantId));

            return $"SELECT Name, Value FROM {WorkflowGlobalParameter.ObjectName} " +
                   $"WHERE Type = :type AND {NullSafeEquals("TenantId", "tenantId")} ORDER BY {GlobalParameterOrder(sort, parameters)}" +
                   PageClause(paging, parameters);
        }

        /// <summary>
        /// ORDER BY of the sorting: a column by its name (any case), otherwise the property of the
        /// JSON value, passed as a parameter; name and id break ties so pages do not overlap.
        /// </summary>
        private static string GlobalParameterOrder(Sorting sort, List<OracleParameter> parameters)
        {
            const string tieBreak = "Name, Id";
            if (string.IsNullOrEmpty(sort?.FieldName))
            {
                return tieBreak;
            }

            var direction = sort.SortDirection == SortDirection.Desc ? "DESC" : "ASC";
            var column = GlobalParameterSortColumns.FirstOrDefault(c => string.Equals(c, sort.FieldName, StringComparison.OrdinalIgnoreCase));
            if (column != null)
            {
                // The sorted column leaves the tie-break, so no column is named twice in ORDER BY.
                var rest = new[] { "Name", "Id" }.Where(c => c != column);
                // A NCLOB cannot be sorted on; its first 2000 characters are.
                var sortKey = column == "Value" ? "DBMS_LOB.SUBSTR(Value, 2000, 1)" : column;
                return string.Join(", ", rest.Prepend($"{sortKey} {direction}"));
            }

            // The property is named in a JSON path, quoted so that any name is taken as it is.
            // Oracle takes the path of JSON_VALUE only as a literal, not as a bind variable, so it
            // is written into the text with its quotes doubled.
            var path = $"$.\"{sort.FieldName.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"";
            return $"JSON_VALUE(Value, '{path.Replace("'", "''")}') {direction}, {tieBreak}";
        }

        /// <summary>
        /// Replaces the value of the stored parameter or inserts it; saves of one type and name
        /// wait for each other, so a parameter is stored once.
        /// </summary>
        private async Task SaveGlobalParameterValueAsync<T>(string tenantId, string type, string name, T value)
        {
            var json = JsonConvert.SerializeObject(value, typeof(T), ParametersSerializer.Settings);

            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            await using var transaction = (OracleTransaction)await connection.BeginTransactionAsync().ConfigureAwait(false);

            await AcquireTransactionLockAsync(connection, transaction, $"{WorkflowGlobalParameter.ObjectName}.{type}.{name}").ConfigureAwait(false);

            await using (var upsert = CreateCommand(connection,
                             $"MERGE INTO {WorkflowGlobalParameter.ObjectName} t USING (SELECT :type AS Type, :name AS Name FROM DUAL) s " +
                             $"ON (t.Type = s.Type AND t.Name = s.Name AND {NullSafeEquals("t.TenantId", "tenantId")}) " +
                             "WHEN MATCHED THEN UPDATE SET Value = :value " +
                             "WHEN NOT MATCHED THEN INSERT (Id, Type, Name, Value, TenantId) VALUES (:id, :type, :name, :value, :tenantId)",
                             UuidParameter("id", Guid.NewGuid()),
                             VarcharParameter("type", type),
                             VarcharParameter("name", name),
                             TextParameter("value", json),
                             VarcharParameter("tenantId", tenantId)))
            {
                upsert.Transaction = transaction;
                await upsert.ExecuteNonQueryAsync().ConfigureAwait(false);
            }

            await transaction.CommitAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes the parameter of the type and name, or every one of the type when name is null.
        /// </summary>
        private async Task DeleteGlobalParameterRowsAsync(string tenantId, string type, string name)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            // A parameter bound by name must occur in the text, so :name is bound only when used.
            var parameters = new List<OracleParameter> { VarcharParameter("type", type), VarcharParameter("tenantId", tenantId) };
            if (name != null)
                parameters.Add(VarcharParameter("name", name));
            await using var command = CreateCommand(connection,
                $"DELETE FROM {WorkflowGlobalParameter.ObjectName} WHERE Type = :type AND {NullSafeEquals("TenantId", "tenantId")}" +
                (name == null ? string.Empty : " AND Name = :name"),
                parameters.ToArray());
            await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        private static T DeserializeGlobalParameter<T>(string value)
        {
            return JsonConvert.DeserializeObject<T>(value, ParametersSerializer.Settings);
        }

        #endregion
    }
}
