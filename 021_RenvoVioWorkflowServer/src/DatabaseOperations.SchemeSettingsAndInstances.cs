/*
 * Updates one named setting on a stored workflow scheme and dispatches process-instance queries to
 * the database in use. Each SetSchemeSettingAsync overload finds the scheme row or document by its
 * code, writes the value into a column or field named by settingName, and accepts only bool or
 * string values on the SQL stores. GetInstancesAsync fills in default columns, then picks an
 * overload by the runtime's persistence provider type. The name helpers turn a requested column
 * into a SQL column name and table alias. They route names listed in
 * DatabaseOperationsInstanceOptions.SystemColumns to fixed tables and every other name to a
 * generated parameter alias.
 */
using MongoDB.Driver;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.Workflow.MongoDB;
using RenvoVio.Workflow.MySQL;
using RenvoVio.Workflow.Oracle;
using RenvoVio.Workflow.PostgreSQL;
using RenvoVio.WorkflowServer.Model.MongoDB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenvoVio.WorkflowServer.Model.PostgreSQL;
using RenvoVio.WorkflowServer.Model.Oracle;
using RenvoVio.WorkflowServer.Model.MySQL;
using WorkflowSchemeEx = RenvoVio.WorkflowServer.Model.MongoDB.WorkflowSchemeEx;

namespace RenvoVio.WorkflowServer
{
    public static partial class DatabaseOperations
    {

        private static async Task SetSchemeSettingAsync(PostgreSQLProvider provider, string code, string settingName, object value)
        {
            var connection = provider.OpenConnection();
            try
            {
                // Double quotes inside the name are doubled so it stays one quoted identifier,
                // e.g. my"col becomes "my""col"; quoting also keeps the name's exact case.
                var sql = $"UPDATE {provider.WorkflowSchemeEx().ObjectName} SET \"{settingName.Replace("\"", "\"\"")}\" = @value WHERE \"Code\" = @code";
                var parameters = new List<Npgsql.NpgsqlParameter>()
                {
                    new Npgsql.NpgsqlParameter("code", code){NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Varchar}
                };
                // Only bool (sent as a Bit parameter) and string (sent as varchar, size 1024) are
                // accepted; other value types throw before any command runs.
                switch (value)
                {
                    case bool boolValue:
                        parameters.Add(new Npgsql.NpgsqlParameter("value", value) { NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Bit });
                        break;
                    case string stringValue:
                        parameters.Add(new Npgsql.NpgsqlParameter("value", value) { NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Varchar, Size = 1024 });
                        break;
                    default:
                        throw new Exception($"Unsupported type ${value.GetType()}");
                }
                // The update matches by code only, so every row with that code gets the new value,
                // and no error is raised when no row matches.
                await provider.WorkflowSchemeEx().ExecuteCommandNonQueryAsync(connection, sql, parameters.ToArray()).ConfigureAwait(false);
            }
            finally
            {
                // The finally block disposes the connection whether the update succeeded or threw.
                if (connection != null)
                {
                    await connection.DisposeAsync();
                }
            }
        }

        private static async Task SetSchemeSettingAsync(MySQLProvider provider, string code, string settingName, object value)
        {
            var connection = provider.OpenConnection();
            try
            {
                // Same shape as the PostgreSQL overload, but MySQL quotes identifiers with
                // backticks, so backticks in the name are doubled (a`b becomes `a``b`), and the
                // table is referenced by DbTableName instead of ObjectName.
                var sql = $"UPDATE {provider.WorkflowSchemeEx().DbTableName} SET `{settingName.Replace("`", "``")}` = @value WHERE `Code` = @code";
                var parameters = new List<MySqlConnector.MySqlParameter>()
                {
                    new MySqlConnector.MySqlParameter("code", code){MySqlDbType = MySqlConnector.MySqlDbType.VarString}
                };
                switch (value)
                {
                    case bool boolValue:
                        // Unlike the other SQL overloads, this one binds the pattern-matched
                        // boolValue rather than the boxed object.
                        parameters.Add(new MySqlConnector.MySqlParameter("value", boolValue) { MySqlDbType = MySqlConnector.MySqlDbType.Bit });
                        break;
                    case string stringValue:
                        parameters.Add(new MySqlConnector.MySqlParameter("value", value) { MySqlDbType = MySqlConnector.MySqlDbType.VarString, Size = 1024 });
                        break;
                    default:
                        throw new Exception($"Unsupported type ${value.GetType()}");
                }
                await provider.WorkflowSchemeEx().ExecuteCommandNonQueryAsync(connection, sql, parameters.ToArray()).ConfigureAwait(false);
            }
            finally
            {
                if (connection != null)
                {
                    await connection.DisposeAsync();
                }
            }
        }
        private static async Task SetSchemeSettingAsync(OracleProvider provider, string code, string settingName, object value)
        {
            // Oracle's statement leaves the identifier unquoted, so the name must be non-empty and
            // contain only letters, digits, underscore, dollar or hash; for example, Name-1 is
            // rejected with ArgumentException before a connection is opened.
            if (string.IsNullOrEmpty(settingName) || !settingName.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '#'))
            {
                throw new ArgumentException($"Invalid setting name {settingName}", nameof(settingName));
            }
            var connection = provider.OpenConnection();
            try
            {
                // Oracle binds parameters with a colon prefix, and an unquoted identifier is
                // matched case-insensitively, so isActive and ISACTIVE address the same column.
                var sql = $"UPDATE {provider.WorkflowSchemeEx().ObjectName} SET {settingName} = :value WHERE Code = :code";
                var parameters = new List<Oracle.ManagedDataAccess.Client.OracleParameter>()
                {
                    new Oracle.ManagedDataAccess.Client.OracleParameter("code", code){OracleDbType = Oracle.ManagedDataAccess.Client.OracleDbType.NVarchar2}
                };
                switch (value)
                {
                    case bool boolValue:
                        // Oracle has no boolean parameter type here, so a bool is sent under the
                        // Byte type.
                        parameters.Add(new Oracle.ManagedDataAccess.Client.OracleParameter("value", value) { OracleDbType = Oracle.ManagedDataAccess.Client.OracleDbType.Byte });
                        break;
                    case string stringValue:
                        parameters.Add(new Oracle.ManagedDataAccess.Client.OracleParameter("value", value) { OracleDbType = Oracle.ManagedDataAccess.Client.OracleDbType.NVarchar2, Size = 1024 });
                        break;
                    default:
                        throw new Exception($"Unsupported type ${value.GetType()}");
                }
                await provider.WorkflowSchemeEx().ExecuteCommandNonQueryAsync(connection, sql, parameters.ToArray()).ConfigureAwait(false);
            }
            finally
            {
                if (connection != null)
                {
                    await connection.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// MongoDB stores settings as document fields, so the name goes to a field Set update with
        /// no name check and no restriction on the value's type. UpdateOneAsync changes at most the
        /// first document whose Code matches, and it does nothing when none match.
        /// </summary>
        private static async Task SetSchemeSettingAsync(MongoDBProvider provider, string code, string settingName, object value)
        {
            await provider.Store.GetCollection<WorkflowSchemeEx>("WorkflowScheme")
                .UpdateOneAsync(x => x.Code == code, MongoDB.Driver.Builders<WorkflowSchemeEx>.Update.Set(settingName, value))
                .ConfigureAwait(false);
        }

        public static async Task<GetInstancesResults> GetInstancesAsync(WorkflowRuntime wfruntime, DatabaseOperationsInstanceOptions options)
        {
            // This writes the defaults into the caller's options object, so the caller sees
            // Columns set to the SystemColumns collection after the call.
            if (options.Columns == null)
            {
                options.Columns = DatabaseOperationsInstanceOptions.SystemColumns;
            }

            // The provider's runtime type picks the overload. The four SQL overloads also receive
            // the runtime, while the MongoDB path uses GetInstances with the arguments reversed
            // and no runtime. Any other provider throws.
            switch (wfruntime.PersistenceProvider)
            {
                case MSSQLProvider sql:
                    return await GetInstancesAsync(sql, options, wfruntime).ConfigureAwait(false);
                case PostgreSQLProvider postgre:
                    return await GetInstancesAsync(postgre, options, wfruntime).ConfigureAwait(false);
                case MySQLProvider mySql:
                    return await GetInstancesAsync(mySql, options, wfruntime).ConfigureAwait(false);
                case OracleProvider oracle:
                    return await GetInstancesAsync(oracle, options, wfruntime).ConfigureAwait(false);
                case MongoDBProvider mongo:
                    return await GetInstances(options, mongo).ConfigureAwait(false);
                default:
                    throw new Exception("This provider is unsupported!");
            }
        }

        /// <summary>
        /// System column names are returned unchanged, and any other name collapses to the column
        /// Value, so a custom column can only be told apart from others by its table alias.
        /// </summary>
        private static string GetInstancesColumn(string name)
        {
            if (DatabaseOperationsInstanceOptions.SystemColumns.Contains(name))
            {
                return name;
            }
            else
            {
                return @"Value";
            }
        }

        /// <summary>
        /// Keeps only letters, digits and underscores so the result can be used as an alias, e.g.
        /// order-id becomes orderid. Names that differ only in stripped characters, such as a-b and
        /// ab, produce the same text.
        /// </summary>
        private static string GetInstancesAliasName(string name)
        {
            return new string(name.Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
        }

        /// <summary>
        /// A SchemeCode column comes from the scheme table, a Status column from the instance
        /// status table, and any other system column from the instance table. A non-system name
        /// gets its own alias built from its cleaned name and the index, e.g. Amount with index 2
        /// gives Amount_Parameter2, and the index keeps repeated uses of one name distinct.
        /// </summary>
        private static string GetInstancesPostrgesTableAlias(PostgreSQLProvider provider, string name, int index = 0)
        {
            if (DatabaseOperationsInstanceOptions.SystemColumns.Contains(name))
            {
                if (name == @"SchemeCode")
                {
                    return provider.WorkflowProcessScheme.ObjectName;
                }
                else if (name == @"Status")
                {
                    return provider.WorkflowProcessInstanceStatus.ObjectName;
                }
                else
                {
                    return provider.WorkflowProcessInstance.ObjectName;
                }
            }
            else
            {
                var p = $"{GetInstancesAliasName(name)}_Parameter{index}";
                return p;
            }
        }

        /// <summary>
        /// Same mapping as the PostgreSQL helper, but it returns the tables' DbTableName values.
        /// </summary>
        private static string GetInstancesMySqlTableAlias(MySQLProvider provider, string name, int index = 0)
        {
            if (DatabaseOperationsInstanceOptions.SystemColumns.Contains(name))
            {
                if (name == @"SchemeCode")
                {
                    return provider.WorkflowProcessScheme.DbTableName;
                }
                else if (name == @"Status")
                {
                    return provider.WorkflowProcessInstanceStatus.DbTableName;
                }
                else
                {
                    return provider.WorkflowProcessInstance.DbTableName;
                }
            }
            else
            {
                var p = $"{GetInstancesAliasName(name)}_Parameter{index}";
                return p;
            }
        }

        /// <summary>
        /// Same mapping as the PostgreSQL helper, using the Oracle provider's ObjectName values.
        /// </summary>
        private static string GetInstancesOracleTableAlias(OracleProvider provider, string name, int index = 0)
        {
            if (DatabaseOperationsInstanceOptions.SystemColumns.Contains(name))
            {
                if (name == @"SchemeCode")
                {
                    return provider.WorkflowProcessScheme.ObjectName;
                }
                else if (name == @"Status")
                {
                    return provider.WorkflowProcessInstanceStatus.ObjectName;
                }
                else
                {
                    return provider.WorkflowProcessInstance.ObjectName;
                }
            }
            else
            {
                var p = $"{GetInstancesAliasName(name)}_Parameter{index}";
                return p;
            }
        }

        /// <summary>
        /// Same mapping as the PostgreSQL helper, using the MSSQL provider's ObjectName values; the
        /// index defaults to 0 when only one alias per name is needed.
        /// </summary>
        private static string GetInstancesMsSQLTableAlias(MSSQLProvider provider, string name, int index = 0)
        {
            if (DatabaseOperationsInstanceOptions.SystemColumns.Contains(name))
            {
                if (name == @"SchemeCode")
                {
                    return provider.WorkflowProcessScheme.ObjectName;
                }
                else if (name == @"Status")
                {
                    return provider.WorkflowProcessInstanceStatus.ObjectName;
                }
                else
                {
                    return provider.WorkflowProcessInstance.ObjectName;
                }
            }
            else
            {
                var p = $"{GetInstancesAliasName(name)}_Parameter{index}";
                return p;
            }
        }
    }
}
