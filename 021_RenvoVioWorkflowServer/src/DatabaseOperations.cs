/*
 * Reads, deletes and updates workflow scheme records in whichever database backs a workflow
 * runtime. Each public method type-switches on the runtime's persistence provider and hands off to
 * a private overload for MSSQL, PostgreSQL, MySQL, Oracle or MongoDB. Any other provider gets an
 * exception before any database work starts. The relational overloads open their own connection
 * per call, dispose it when the method exits, and quote the Code column in their dialect's style.
 * The MongoDB overloads use the "WorkflowScheme" collection instead. Rows or documents are copied
 * into WorkflowScheme model objects, so callers never see provider entities.
 */
using Microsoft.Data.SqlClient;
using MongoDB.Driver;
using MySqlConnector;
using Npgsql;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Oracle;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Model.Entity;
using RenvoVio.WorkflowServer.Model.MongoDB;
using RenvoVio.WorkflowServer.Model.MSSQL;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.Workflow.MongoDB;
using RenvoVio.Workflow.MySQL;
using RenvoVio.Workflow.PostgreSQL;
using WorkflowSchemeEx = RenvoVio.WorkflowServer.Model.MongoDB.WorkflowSchemeEx;
using RenvoVio.WorkflowServer.Model.PostgreSQL;
using RenvoVio.WorkflowServer.Model.Oracle;
using RenvoVio.WorkflowServer.Model.MySQL;

namespace RenvoVio.WorkflowServer
{
    public static partial class DatabaseOperations
    {
        /// <summary>
        /// Loads all schemes for the runtime's provider, trims their tag strings through
        /// ProcessTags, and returns the list. For SQL providers the list is ordered by Code. An
        /// unsupported provider throws inside the async method, so the exception surfaces when the
        /// returned task is awaited.
        /// </summary>
        public static async Task<List<WorkflowScheme>> GetSchemesAsync(WorkflowRuntime wfruntime)
        {
            List<WorkflowScheme> result;

            switch (wfruntime.PersistenceProvider)
            {
                case MSSQLProvider msProvider:
                    result = await GetSchemesAsync(msProvider).ConfigureAwait(false);
                    break;
                case PostgreSQLProvider postgreSqlProvider:
                    result = await GetSchemesAsync(postgreSqlProvider).ConfigureAwait(false);
                    break;
                case MySQLProvider mySqlProvider:
                    result = await GetSchemesAsync(mySqlProvider).ConfigureAwait(false);
                    break;
                case OracleProvider oracleProvider:
                    result = await GetSchemesAsync(oracleProvider).ConfigureAwait(false);
                    break;
                case MongoDBProvider mongoDbProvider:
                    // MongoDB uses a separately named method rather than another GetSchemesAsync
                    // overload.
                    result = await GetSchemes4MongoAsync(mongoDbProvider).ConfigureAwait(false);
                    break;
                default:
                    throw new Exception("This provider is unsupported!");
            }

            // Runs once the branch has filled result. It edits the same WorkflowScheme objects in
            // place, so no new list is built.
            ProcessTags(result);

            return result;
        }

        /// <summary>
        /// Drops a single trailing comma from each scheme's Tags, for example "red,blue," becomes
        /// "red,blue". Only one comma goes, so "a,," becomes "a,". Null or whitespace-only tags are
        /// left untouched, and a null list is ignored by the null-conditional call.
        /// </summary>
        private static void ProcessTags(List<WorkflowScheme> result)
        {
            result?.ForEach(x =>
            {
                if (string.IsNullOrWhiteSpace(x.Tags))
                {
                    return;
                }
                // The whitespace check above guarantees at least one character, so Last() cannot
                // fail on an empty string here.
                if (x.Tags.Last() == ',')
                {
                    // The range ..^1 keeps every character except the last.
                    x.Tags = x.Tags[..^1];
                }
            });
        }

        /// <summary>
        /// SQL Server path: selects every column from the extended scheme table, ordered by the
        /// bracket-quoted Code column. It copies seven fields, Tags included, into new
        /// WorkflowScheme objects.
        /// </summary>
        private static async Task<List<WorkflowScheme>> GetSchemesAsync(MSSQLProvider provider)
        {
            // await using disposes the connection asynchronously when the method leaves. ToList
            // below runs before that point, so the projection is complete before the connection
            // closes.
            await using var connection = provider.OpenConnection();
            var schemeCodes = await provider.WorkflowSchemeEx().SelectAsync(connection, $"SELECT * FROM {provider.WorkflowSchemeEx().ObjectName} ORDER BY [Code]").ConfigureAwait(false);
            return schemeCodes.Select(c => new WorkflowScheme
            {
                Code = c.Code,
                DeleteFinalized = c.DeleteFinalized,
                DontFillIndox = c.DontFillIndox,
                DontPreExecute = c.DontPreExecute,
                Tags = c.Tags,
                AutoStart = c.AutoStart,
                DefaultForm = c.DefaultForm
            }).ToList();
        }

        /// <summary>
        /// PostgreSQL path: Code is double-quoted because PostgreSQL folds unquoted identifiers to
        /// lower case, and the column name is mixed case.
        /// </summary>
        private static async Task<List<WorkflowScheme>> GetSchemesAsync(PostgreSQLProvider provider)
        {
            await using var connection = provider.OpenConnection();
            var schemeCodes = await provider.WorkflowSchemeEx().SelectAsync(connection, $"SELECT * FROM {provider.WorkflowSchemeEx().ObjectName} ORDER BY \"Code\"").ConfigureAwait(false);
            return schemeCodes.Select(c => new WorkflowScheme
            {
                Code = c.Code,
                DeleteFinalized = c.DeleteFinalized,
                DontFillIndox = c.DontFillIndox,
                DontPreExecute = c.DontPreExecute,
                Tags = c.Tags,
                AutoStart = c.AutoStart,
                DefaultForm = c.DefaultForm
            }).ToList();
        }

        /// <summary>
        /// MySQL path: uses backtick quoting and takes the table name from DbTableName, whereas the
        /// other relational overloads use ObjectName.
        /// </summary>
        private static async Task<List<WorkflowScheme>> GetSchemesAsync(MySQLProvider provider)
        {
            await using var connection = provider.OpenConnection();
            var schemeCodes = await provider.WorkflowSchemeEx().SelectAsync(connection, $"SELECT * FROM {provider.WorkflowSchemeEx().DbTableName} ORDER BY `Code`").ConfigureAwait(false);
            return schemeCodes.Select(c => new WorkflowScheme
            {
                Code = c.Code,
                DeleteFinalized = c.DeleteFinalized,
                DontFillIndox = c.DontFillIndox,
                DontPreExecute = c.DontPreExecute,
                Tags = c.Tags,
                AutoStart = c.AutoStart,
                DefaultForm = c.DefaultForm
            }).ToList();
        }

        /// <summary>
        /// Oracle path: Code is left unquoted in the ORDER BY. The same seven fields are copied as
        /// in the other providers.
        /// </summary>
        private static async Task<List<WorkflowScheme>> GetSchemesAsync(OracleProvider provider)
        {
            await using var connection = provider.OpenConnection();
            var schemeCodes = await provider.WorkflowSchemeEx().SelectAsync(connection, $"SELECT * FROM {provider.WorkflowSchemeEx().ObjectName} ORDER BY Code").ConfigureAwait(false);
            return schemeCodes.Select(c => new WorkflowScheme
            {
                Code = c.Code,
                DeleteFinalized = c.DeleteFinalized,
                DontFillIndox = c.DontFillIndox,
                DontPreExecute = c.DontPreExecute,
                Tags = c.Tags,
                AutoStart = c.AutoStart,
                DefaultForm = c.DefaultForm
            }).ToList();
        }

        /// <summary>
        /// Not declared async, so an unsupported provider throws at call time instead of returning
        /// a faulted task. Supported providers return the overload's task directly, without an
        /// extra await.
        /// </summary>
        public static Task<WorkflowScheme> GetSchemeAsync(WorkflowRuntime wfruntime, string code)
        {
            switch (wfruntime.PersistenceProvider)
            {
                case MSSQLProvider msProvider:
                    return GetSchemeAsync(msProvider, code);
                case PostgreSQLProvider postgreSqlProvider:
                    return GetSchemeAsync(postgreSqlProvider, code);
                case MySQLProvider mySqlProvider:
                    return GetSchemeAsync(mySqlProvider, code);
                case OracleProvider oracleProvider:
                    return GetSchemeAsync(oracleProvider, code);
                case MongoDBProvider mongoDbProvider:
                    return GetSchemeAsync(mongoDbProvider, code);
                default:
                    throw new Exception("This provider is unsupported!");
            }
        }

        /// <summary>
        /// Fetches one scheme by code and returns null when no row matches. Six fields are copied;
        /// Tags is not among them, so the result's Tags keeps the model's default.
        /// </summary>
        private static async Task<WorkflowScheme> GetSchemeAsync(MSSQLProvider provider, string code)
        {
            await using var connection = provider.OpenConnection();
            // The column is qualified with the table name, and the code is bound as a parameter
            // rather than spliced into the SQL text.
            var query = $"SELECT * FROM {provider.WorkflowSchemeEx().ObjectName} WHERE {provider.WorkflowSchemeEx().ObjectName}.[Code] = @code";
            var parameters = new List<SqlParameter> { new SqlParameter("code", code) { SqlDbType = System.Data.SqlDbType.NVarChar } };
            // FirstOrDefault means the first returned row wins if several share the code, and an
            // empty result becomes null.
            var scheme = (await provider.WorkflowSchemeEx().SelectAsync(connection, query, parameters.ToArray()).ConfigureAwait(false)).FirstOrDefault();
            if (scheme != null)
            {
                var result = new WorkflowScheme
                {
                    Code = scheme.Code,
                    DeleteFinalized = scheme.DeleteFinalized,
                    DontFillIndox = scheme.DontFillIndox,
                    DontPreExecute = scheme.DontPreExecute,
                    AutoStart = scheme.AutoStart,
                    DefaultForm = scheme.DefaultForm
                };
                return result;
            }
            return null;
        }

        /// <summary>
        /// PostgreSQL lookup: same shape as the SQL Server version, with double-quoted Code and a
        /// varchar parameter.
        /// </summary>
        private static async Task<WorkflowScheme> GetSchemeAsync(PostgreSQLProvider provider, string code)
        {
            await using var connection = provider.OpenConnection();
            var query = $"SELECT * FROM {provider.WorkflowSchemeEx().ObjectName} WHERE {provider.WorkflowSchemeEx().ObjectName}.\"Code\" = @code";
            var parameters = new List<NpgsqlParameter> { new NpgsqlParameter("code", code) { NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Varchar } };
            var scheme = (await provider.WorkflowSchemeEx().SelectAsync(connection, query, parameters.ToArray()).ConfigureAwait(false)).FirstOrDefault();
            if (scheme != null)
            {
                var result = new WorkflowScheme
                {
                    Code = scheme.Code,
                    DeleteFinalized = scheme.DeleteFinalized,
                    DontFillIndox = scheme.DontFillIndox,
                    DontPreExecute = scheme.DontPreExecute,
                    AutoStart = scheme.AutoStart,
                    DefaultForm = scheme.DefaultForm
                };
                return result;
            }
            return null;
        }

        /// <summary>
        /// MySQL lookup: backtick-quoted Code, with the table named through DbTableName as in the
        /// list query.
        /// </summary>
        private static async Task<WorkflowScheme> GetSchemeAsync(MySQLProvider provider, string code)
        {
            await using var connection = provider.OpenConnection();
            var query = $"SELECT * FROM {provider.WorkflowSchemeEx().DbTableName} WHERE {provider.WorkflowSchemeEx().DbTableName}.`Code` = @code";
            var parameters = new List<MySqlParameter> { new MySqlParameter("code", code) { MySqlDbType = MySqlConnector.MySqlDbType.VarChar } };
            var scheme = (await provider.WorkflowSchemeEx().SelectAsync(connection, query, parameters.ToArray()).ConfigureAwait(false)).FirstOrDefault();
            if (scheme != null)
            {
                var result = new WorkflowScheme
                {
                    Code = scheme.Code,
                    DeleteFinalized = scheme.DeleteFinalized,
                    DontFillIndox = scheme.DontFillIndox,
                    DontPreExecute = scheme.DontPreExecute,
                    AutoStart = scheme.AutoStart,
                    DefaultForm = scheme.DefaultForm
                };
                return result;
            }
            return null;
        }

        /// <summary>
        /// Oracle lookup: result starts as null and is filled only when a row comes back, so there
        /// is a single return point.
        /// </summary>
        private static async Task<WorkflowScheme> GetSchemeAsync(OracleProvider provider, string code)
        {
            await using var connection = provider.OpenConnection();
            WorkflowScheme result = null;
            // Oracle marks bind variables with a colon (:code) where the other dialects use @code.
            var query = $"SELECT * FROM {provider.WorkflowSchemeEx().ObjectName} WHERE {provider.WorkflowSchemeEx().ObjectName}.Code = :code";
            var parameters = new List<Oracle.ManagedDataAccess.Client.OracleParameter> { new Oracle.ManagedDataAccess.Client.OracleParameter("code", code) { OracleDbType = Oracle.ManagedDataAccess.Client.OracleDbType.NVarchar2 } };
            var scheme = (await provider.WorkflowSchemeEx().SelectAsync(connection, query, parameters.ToArray()).ConfigureAwait(false)).FirstOrDefault();
            if (scheme != null)
            {
                result = new WorkflowScheme
                {
                    Code = scheme.Code,
                    DeleteFinalized = scheme.DeleteFinalized,
                    DontFillIndox = scheme.DontFillIndox,
                    DontPreExecute = scheme.DontPreExecute,
                    AutoStart = scheme.AutoStart,
                    DefaultForm = scheme.DefaultForm
                };
            }
            return result;
        }

        /// <summary>
        /// MongoDB lookup: filters documents whose Code equals the argument and projects them into
        /// WorkflowScheme with the same six fields as the SQL lookups. FirstOrDefaultAsync yields
        /// null when nothing matches.
        /// </summary>
        private static async Task<WorkflowScheme> GetSchemeAsync(MongoDBProvider provider, string code)
        {
            return await provider.Store.GetCollection<WorkflowSchemeEx>("WorkflowScheme")
                .Find(x => x.Code == code).Project(x => new WorkflowScheme
                {
                    Code = x.Code,
                    DeleteFinalized = x.DeleteFinalized,
                    DontFillIndox = x.DontFillIndox,
                    DontPreExecute = x.DontPreExecute,
                    AutoStart = x.AutoStart,
                    DefaultForm = x.DefaultForm
                }).FirstOrDefaultAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Same synchronous dispatch as GetSchemeAsync: an unknown provider throws immediately,
        /// while the other providers' tasks are returned unawaited.
        /// </summary>
        public static Task DeleteSchemeAsync(WorkflowRuntime wfruntime, string code)
        {
            switch (wfruntime.PersistenceProvider)
            {
                case MSSQLProvider msProvider:
                    return DeleteSchemeAsync(msProvider, code);
                case PostgreSQLProvider postgreSqlProvider:
                    return DeleteSchemeAsync(postgreSqlProvider, code);
                case MySQLProvider mySqlProvider:
                    return DeleteSchemeAsync(mySqlProvider, code);
                case OracleProvider oracleProvider:
                    return DeleteSchemeAsync(oracleProvider, code);
                case MongoDBProvider mongoDbProvider:
                    return DeleteSchemeAsync(mongoDbProvider, code);
                default:
                    throw new Exception("This provider is unsupported!");
            }
        }

        /// <summary>
        /// Deletion goes through the provider's WorkflowScheme object keyed by code, not through
        /// the WorkflowSchemeEx table used by the reads. All four relational overloads have this
        /// same shape.
        /// </summary>
        private static async Task DeleteSchemeAsync(MSSQLProvider provider, string code)
        {
            await using var connection = provider.OpenConnection();
            await provider.WorkflowScheme.DeleteAsync(connection, code).ConfigureAwait(false);
        }

        private static async Task DeleteSchemeAsync(PostgreSQLProvider provider, string code)
        {
            await using var connection = provider.OpenConnection();
            await provider.WorkflowScheme.DeleteAsync(connection, code).ConfigureAwait(false);
        }

        private static async Task DeleteSchemeAsync(MySQLProvider provider, string code)
        {
            await using var connection = provider.OpenConnection();
            await provider.WorkflowScheme.DeleteAsync(connection, code).ConfigureAwait(false);
        }

        private static async Task DeleteSchemeAsync(OracleProvider provider, string code)
        {
            await using var connection = provider.OpenConnection();
            await provider.WorkflowScheme.DeleteAsync(connection, code).ConfigureAwait(false);
        }

        /// <summary>
        /// DeleteOneAsync removes at most one document whose Code matches. When none matches, the
        /// call completes without error.
        /// </summary>
        private static async Task DeleteSchemeAsync(MongoDBProvider provider, string code)
        {
            await provider.Store.GetCollection<WorkflowSchemeEx>("WorkflowScheme")
                .DeleteOneAsync(x => x.Code == code).ConfigureAwait(false);
        }

        /// <summary>
        /// Sets one named column of a scheme row to a bool or string value. Dispatch works as in
        /// the other public methods.
        /// </summary>
        public static Task SetSchemeSettingAsync(WorkflowRuntime wfruntime, string code, string settingName, object value)
        {
            switch (wfruntime.PersistenceProvider)
            {
                case MSSQLProvider msProvider:
                    return SetSchemeSettingAsync(msProvider, code, settingName, value);
                case PostgreSQLProvider postgreSqlProvider:
                    return SetSchemeSettingAsync(postgreSqlProvider, code, settingName, value);
                case MySQLProvider mySqlProvider:
                    return SetSchemeSettingAsync(mySqlProvider, code, settingName, value);
                case OracleProvider oracleProvider:
                    return SetSchemeSettingAsync(oracleProvider, code, settingName, value);
                case MongoDBProvider mongoDbProvider:
                    return SetSchemeSettingAsync(mongoDbProvider, code, settingName, value);
                default:
                    throw new Exception("This provider is unsupported!");
            }
        }

        /// <summary>
        /// SQL Server update: the column comes from settingName and is placed inside square
        /// brackets; code and value are bound as parameters. A value of any type other than bool or
        /// string throws before the command runs, and await using still disposes the opened
        /// connection.
        /// </summary>
        private static async Task SetSchemeSettingAsync(MSSQLProvider provider, string code, string settingName, object value)
        {
            await using var connection = provider.OpenConnection();
            // Each "]" in settingName is doubled so the name stays inside one bracketed
            // identifier. For example, "a]b" becomes [a]]b], which SQL Server reads as the column
            // a]b.
            var query = $"UPDATE {provider.WorkflowSchemeEx().ObjectName} SET [{settingName?.Replace("]", "]]")}] = @value WHERE [Code] = @code";
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("code", code) { SqlDbType = System.Data.SqlDbType.NVarChar }
            };

            // The runtime type of value picks the SQL parameter type: bool maps to Bit, and string
            // maps to NVarChar with a declared size of 1024. Other types, such as int, reach the
            // default branch.
            switch (value)
            {
                case bool bVal:
                    parameters.Add(new SqlParameter("value", bVal) { SqlDbType = System.Data.SqlDbType.Bit });
                    break;
                case string sVal:
                    parameters.Add(new SqlParameter("value", sVal)
                    {
                        SqlDbType = System.Data.SqlDbType.NVarChar,
                        Size = 1024
                    });
                    break;
                default:
                    throw new Exception($"Unsupported type ${value.GetType()}");
            }

            // Runs the UPDATE without reading results. If no row has the given code, zero rows
            // change and no error is raised by this method.
            await provider.WorkflowSchemeEx().ExecuteCommandNonQueryAsync(connection, query, parameters.ToArray()).ConfigureAwait(false);
        }
    }
}
