/*
 * Reads workflow server data from whichever storage back end is in use: the history rows of one
 * process, the parsed definition of a scheme, and how many process instances are in each status.
 * Each public entry point inspects the runtime's persistence provider, passes the work to a
 * private overload for that provider type, and throws for any other provider. The SQL overloads
 * each get their own connection, bind the filter value as a parameter in that database's
 * placeholder syntax, and release the connection before returning. History rows from every back
 * end are mapped to the same item type. Status counts are padded with zeros so that every known
 * status has an entry.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore.Metadata;
using RenvoVio.Workflow.Api;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Entities;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.Workflow.MongoDB;
using RenvoVio.Workflow.MSSQL;
using RenvoVio.Workflow.MySQL;
using RenvoVio.Workflow.Oracle;
using RenvoVio.Workflow.PostgreSQL;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Model.Entity;
using RenvoVio.WorkflowServer.Model.MongoDB;
using WorkflowServerProcessHistory = RenvoVio.WorkflowServer.Model.MongoDB.WorkflowServerProcessHistory;
using RenvoVio.WorkflowServer.Model.MSSQL;
using RenvoVio.WorkflowServer.Model.MySQL;
using RenvoVio.WorkflowServer.Model.Oracle;
using RenvoVio.WorkflowServer.Model.PostgreSQL;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Driver;

namespace RenvoVio.WorkflowServer
{
    public static partial class DatabaseOperations
    {
        #region ProcessHistory

        /// <summary>
        /// Returns null instead of a list when the provider-specific overload yields null, because
        /// of the null-conditional Select. The SQL back ends share one entity type mapped through
        /// the static GetItem, while MongoDB documents are mapped through their own GetItem
        /// instance method.
        /// </summary>
        public static async Task<List<WorkflowServerProcessHistoryItem>> GetServerProcessHistoryAsync(WorkflowRuntime wfruntime, Guid processId)
        {
            switch (wfruntime.PersistenceProvider)
            {
                case MSSQLProvider msSql:
                {
                    var result = await GetServerProcessHistoryAsync(msSql, processId);
                    return result?.Select(WorkflowServerProcessHistoryEntity.GetItem).ToList();
                }
                case PostgreSQLProvider postgreSql:
                {
                    var result = await GetServerProcessHistoryAsync(postgreSql, processId);
                    return result?.Select(WorkflowServerProcessHistoryEntity.GetItem).ToList();
                }
                case MySQLProvider mySql:
                {
                    var result = await GetServerProcessHistoryAsync(mySql, processId);
                    return result?.Select(WorkflowServerProcessHistoryEntity.GetItem).ToList();
                }
                case OracleProvider oracle:
                {
                    var result = await GetServerProcessHistoryAsync(oracle, processId);
                    return result?.Select(WorkflowServerProcessHistoryEntity.GetItem).ToList();
                }
                case MongoDBProvider mongodb:
                {
                    var result = await GetServerProcessHistoryAsync(mongodb, processId);
                    return result?.Select(c => c.GetItem()).ToList();
                }
                // Any provider not matched by the type patterns above ends up here, including a
                // null provider, since null matches no type pattern.
                default:
                    throw new Exception("This provider is unsupported!");
            }
        }

        private static async Task<List<WorkflowServerProcessHistoryEntity>> GetServerProcessHistoryAsync(MSSQLProvider provider, Guid processId)
        {
            // The connection is obtained before the try, so the finally only disposes a connection
            // that exists; disposing it there releases it even when the query throws.
            var connection = provider.OpenConnection();
            try
            {
                var parameter = new Microsoft.Data.SqlClient.SqlParameter("processId", SqlDbType.UniqueIdentifier) { Value = processId };

                // The table name is interpolated into the SQL text, while the process id is bound
                // as a uniqueidentifier parameter, so only that process's rows are selected.
                WorkflowServerProcessHistoryEntity[] result =
                    await provider.WorkflowServerProcessHistory().SelectAsync(connection,
                        $"SELECT * FROM {provider.WorkflowServerProcessHistory().ObjectName} WHERE [ProcessId] = @processId", parameter).ConfigureAwait(false);

                return result.ToList();
            }
            finally
            {
                await connection.DisposeAsync();
            }
        }

        private static async Task<List<WorkflowServerProcessHistoryEntity>> GetServerProcessHistoryAsync(PostgreSQLProvider provider, Guid processId)
        {
            var connection = provider.OpenConnection();
            try
            {
                // Double-quoted identifiers keep the column name's exact case in PostgreSQL; the
                // bind placeholder uses the @name form.
                var parameter = new Npgsql.NpgsqlParameter("processId", System.Data.SqlDbType.UniqueIdentifier) { Value = processId };

                WorkflowServerProcessHistoryEntity[] result =
                    await provider.WorkflowServerProcessHistory().SelectAsync(connection,
                        $"SELECT * FROM {provider.WorkflowServerProcessHistory().ObjectName} WHERE \"ProcessId\" = @processId", parameter).ConfigureAwait(false);

                return result.ToList();
            }
            finally
            {
                await connection.DisposeAsync();
            }
        }

        private static async Task<List<WorkflowServerProcessHistoryEntity>> GetServerProcessHistoryAsync(MySQLProvider provider, Guid processId)
        {
            var connection = provider.OpenConnection();
            try
            {
                // Unlike the other SQL overloads, the Guid is bound with a Binary parameter type
                // and the table is addressed by DbTableName rather than ObjectName; backticks
                // quote the column.
                var parameter = new MySqlConnector.MySqlParameter("processId", MySqlConnector.MySqlDbType.Binary) { Value = processId };

                WorkflowServerProcessHistoryEntity[] result =
                    await provider.WorkflowServerProcessHistory().SelectAsync(connection,
                        $"SELECT * FROM {provider.WorkflowServerProcessHistory().DbTableName} WHERE `ProcessId` = @processId", parameter).ConfigureAwait(false);

                return result.ToList();
            }
            finally
            {
                await connection.DisposeAsync();
            }
        }

        private static async Task<List<WorkflowServerProcessHistoryEntity>> GetServerProcessHistoryAsync(OracleProvider provider, Guid processId)
        {
            var connection = provider.OpenConnection();
            try
            {
                // Oracle binds the id as RAW bytes from Guid.ToByteArray, which puts the first
                // three Guid fields in little-endian order, so a row matches only if its stored
                // ProcessId uses that same byte layout; the placeholder uses Oracle's :name
                // syntax.
                var parameter = new Oracle.ManagedDataAccess.Client.OracleParameter("processId", Oracle.ManagedDataAccess.Client.OracleDbType.Raw) { Value = processId.ToByteArray() };

                var result =
                    (await provider.WorkflowServerProcessHistory().SelectAsync(connection,
                        $"SELECT * FROM {provider.WorkflowServerProcessHistory().ObjectName} WHERE ProcessId = :processId", parameter).ConfigureAwait(false)).ToList();
                return result;
            }
            finally
            {
                await connection.DisposeAsync();
            }
        }

        private static async Task<List<WorkflowServerProcessHistory>> GetServerProcessHistoryAsync(MongoDBProvider provider, Guid processId)
        {
            // MongoDB needs no connection handling here: the collection is looked up by its fixed
            // name and the driver applies the ProcessId filter.
            return await provider.Store.GetCollection<WorkflowServerProcessHistory>("WorkflowServerProcessHistory")
                                        .Find(x => x.ProcessId == processId)
                                        .ToListAsync()
                                        .ConfigureAwait(false);
        }

        #endregion

        #region Schemes

        /// <summary>
        /// Loads every scheme and picks the first whose Code equals schemeCode by ordinal,
        /// case-sensitive comparison, so "Order" and "order" are treated as different codes.
        /// </summary>
        public static async Task<ProcessDefinition> GetProcessDefinitionAsync(WorkflowRuntime wfruntime, string schemeCode)
        {
            var scheme = (await wfruntime.PersistenceProvider.GetSchemesAsync()).FirstOrDefault(s => s.Code == schemeCode);
            if (scheme == null)
            {
                throw new Exception("Scheme with code '" + schemeCode + "' not found");
            }

            var builder = new XmlWorkflowParser();
            // The scheme's stored text is parsed as XML in strict mode; nothing is cached, so each
            // call loads all schemes and parses again.
            var processDef = builder.Parse(wfruntime, scheme.Scheme, SchemeParsingType.Strict);
            return processDef;
        }

        #endregion

        #region ProcessesCount
        /// <summary>
        /// Returns a map from status id to the number of process instances. When specificStatus is
        /// set, only that status is counted in the database, but the padding step still adds zero
        /// entries for every other known status. For example, with specificStatus 2 and five
        /// matching rows, the result is {2: 5} plus 0 for every other id in ProcessStatus.All.
        /// </summary>
        public static async Task<Dictionary<byte, long>> GetProcessCountAsync(WorkflowRuntime wfruntime, byte? specificStatus = null)
        {
            Dictionary<byte, long> response;

            switch (wfruntime.PersistenceProvider)
            {
                case MSSQLProvider msSql:
                    response = await GetProcessCountAsync(msSql, specificStatus);
                    break;
                case PostgreSQLProvider postgreSql:
                    response = await GetProcessCountAsync(postgreSql, specificStatus);
                    break;
                case MySQLProvider mySql:
                    response = await GetProcessCountAsync(mySql, specificStatus);
                    break;
                case OracleProvider oracle:
                    response = await GetProcessCountAsync(oracle, specificStatus);
                    break;
                case MongoDBProvider mongodb:
                    response = await GetProcessCountAsync(mongodb, specificStatus);
                    break;
                default:
                    throw new Exception("This provider is unsupported!");
            }

            // Padding runs after the dispatch, so it applies to every back end's result, and
            // callers can index any known status without checking for a missing key.
            AddZerosToProccessesStatusesThatNotSubmitted(response);

            return response;
        }

        /// <summary>
        /// If the statues didn't appear in the selection from database, then processes with that status has not been created yet.
        /// But we need to return response for all ProcessStatus.All items.
        /// </summary>
        private static void AddZerosToProccessesStatusesThatNotSubmitted(Dictionary<byte, long> response)
        {
            foreach(var processStatus in ProcessStatus.All)
            {
                if (!response.ContainsKey(processStatus.Id))
                {
                    // Only absent ids are added and counts already read are kept. A status id
                    // returned by the database that is not in ProcessStatus.All also stays in the
                    // dictionary.
                    response[processStatus.Id] = 0;
                }
            }
        }

        private static async Task<Dictionary<byte, long>> GetProcessCountAsync(MSSQLProvider provider, byte? specificStatus = null)
        {
            Dictionary<byte, long> res = new Dictionary<byte, long>();
            // With await using, the connection is disposed when the method exits, including on
            // exceptions. It is opened here only if OpenConnection returned it not yet open.
            await using SqlConnection connection = provider.OpenConnection();
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync().ConfigureAwait(false);
            }

            var query = $"SELECT [Status], Count([Id]) as [Count] from {provider.WorkflowProcessInstanceStatus.ObjectName} ";
            SqlParameter parameter = null;

            // The WHERE clause has to be appended before GROUP BY for valid SQL; the trailing
            // space after the table name keeps the two separate.
            if (specificStatus != null)
            {
                query += " WHERE [Status] = @status";
                // The byte filter is bound as an Int parameter; with no filter the command is sent
                // without parameters and every status is grouped.
                parameter = new SqlParameter("status", SqlDbType.Int) { Value = specificStatus.Value };
            }

            query += " GROUP BY [Status]";

            await using var countCommand = new SqlCommand(query, connection);
            if (parameter != null)
            {
                countCommand.Parameters.Add(parameter);
            }

            await using SqlDataReader reader = await countCommand.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // Unboxing needs the exact boxed type, so this works only when Status arrives as a
                // byte and the count as an int, which is then widened to long. GROUP BY yields one
                // row per status, so Add never meets a duplicate key.
                res.Add((byte)reader.GetValue(0), (int)reader.GetValue(1));
            }

            // The reader is closed before the method returns; its await using still disposes it
            // when the method exits.
            reader.Close();

            return res;
        }

        private static async Task<Dictionary<byte, long>> GetProcessCountAsync(PostgreSQLProvider provider, byte? specificStatus = null)
        {
            Dictionary<byte, long> res = new Dictionary<byte, long>();
            await using Npgsql.NpgsqlConnection connection = provider.OpenConnection();
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync().ConfigureAwait(false);
            }

            // No trailing space is needed after the table name, because each appended clause
            // starts with its own space.
            var query = $"SELECT \"Status\", Count(\"Id\") as \"Count\" from {provider.WorkflowProcessInstanceStatus.ObjectName}";
            Npgsql.NpgsqlParameter parameter = null;

            if (specificStatus != null)
            {
                query += " WHERE \"Status\" = @status";
                // The status filter is bound as a 32-bit integer with the @status placeholder.
                parameter = new Npgsql.NpgsqlParameter("status", NpgsqlTypes.NpgsqlDbType.Integer) { Value = specificStatus.Value };
            }

            query += " GROUP BY \"Status\"";

            await using var countCommand = new Npgsql.NpgsqlCommand(query, connection);
            if (parameter != null)
            {
                countCommand.Parameters.Add(parameter);
            }
            await using Npgsql.NpgsqlDataReader reader = await countCommand.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // Status is unboxed as short and then narrowed to byte, and the count is unboxed
                // as long; any other boxed type throws InvalidCastException.
                res.Add((byte)(short)reader.GetValue(0), (long)reader.GetValue(1));
            }

            reader.Close();

            return res;
        }

        private static async Task<Dictionary<byte, long>> GetProcessCountAsync(MySQLProvider provider, byte? specificStatus = null)
        {
            Dictionary<byte, long> res = new Dictionary<byte, long>();
            await using MySqlConnector.MySqlConnection connection = provider.OpenConnection();
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync().ConfigureAwait(false);
            }

            // As in the MySQL history query, the table is addressed by DbTableName.
            var query = $"SELECT `Status`, Count(`Id`) as `Count` from {provider.WorkflowProcessInstanceStatus.DbTableName}";
            MySqlConnector.MySqlParameter parameter = null;

            if (specificStatus != null)
            {
                query += " WHERE `Status` = @status";
                parameter = new MySqlConnector.MySqlParameter("status", MySqlConnector.MySqlDbType.Int32) { Value = specificStatus.Value };
            }

            query += " GROUP BY `Status`";

            await using var countCommand = new MySqlConnector.MySqlCommand(query, connection);
            if (parameter != null)
            {
                countCommand.Parameters.Add(parameter);
            }
            await using MySqlConnector.MySqlDataReader reader = await countCommand.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // Status is unboxed as sbyte, and Convert.ToByte throws OverflowException for a
                // negative value rather than wrapping it. The count is unboxed as long.
                res.Add(Convert.ToByte((sbyte)reader.GetValue(0)), (long)reader.GetValue(1));
            }

            reader.Close();

            return res;
        }

        private static async Task<Dictionary<byte, long>> GetProcessCountAsync(OracleProvider provider, byte? specificStatus = null)
        {
            Dictionary<byte, long> res = new Dictionary<byte, long>();
            await using Oracle.ManagedDataAccess.Client.OracleConnection connection = provider.OpenConnection();
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync().ConfigureAwait(false);
            }

            var query = $"SELECT Status, Count(Id) as Count from {provider.WorkflowProcessInstanceStatus.ObjectName}";
            Oracle.ManagedDataAccess.Client.OracleParameter parameter = null;

            if (specificStatus != null)
            {
                query += " WHERE Status = :status";
                // Oracle binds the filter as Int16 with the :status syntax, while the other back
                // ends use @status with 32-bit integer parameter types.
                parameter = new Oracle.ManagedDataAccess.Client.OracleParameter("status", Oracle.ManagedDataAccess.Client.OracleDbType.Int16) { Value = specificStatus.Value };
            }

            query += " GROUP BY Status";

            await using var countCommand = new Oracle.ManagedDataAccess.Client.OracleCommand(query, connection);
            if (parameter != null)
            {
                countCommand.Parameters.Add(parameter);
            }
            // The reader is typed as the common DbDataReader returned by ExecuteReaderAsync, so
            // the values below are read through its generic GetValue.
            await using System.Data.Common.DbDataReader reader = await countCommand.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // The count is unboxed as decimal and converted to long, and Status is unboxed as
                // short before being narrowed to byte; for instance, a row (1, 7) becomes entry 1
                // → 7.
                res.Add((byte)(short)reader.GetValue(0), (long)(decimal)reader.GetValue(1));
            }

            reader.Close();

            return res;
        }
        #endregion

    }
}
