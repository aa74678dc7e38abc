/*
 * Reads workflow inbox entries, which pair an identity with a process id, from whichever
 * persistence backend the runtime uses, and counts MongoDB process instances by status. The public
 * GetInboxAsync picks a backend-specific overload from the runtime type of the persistence
 * provider. The four SQL overloads build a SELECT with an optional WHERE clause from the two
 * filters and pass the values as parameters. The MongoDB overload chains LINQ filters instead.
 * Every overload returns a list of anonymous IdentityId/ProcessId objects typed as object, and
 * when a filter is given its value is echoed from the argument rather than read from the row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Driver;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.Workflow.MongoDB;
using RenvoVio.Workflow.MySQL;
using RenvoVio.Workflow.Oracle;
using RenvoVio.Workflow.PostgreSQL;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Model.MongoDB;

namespace RenvoVio.WorkflowServer
{
    public static partial class DatabaseOperations
    {
        /// <summary>
        /// Groups WorkflowProcessInstance documents by Status.Status and counts each group with
        /// LongCount, keyed by the status byte. Statuses with no documents get no entry, so there
        /// are no zero counts. The query runs synchronously and is wrapped in an already completed
        /// task. Example: documents with statuses 1, 1 and 2 give {1: 2, 2: 1}; with specificStatus
        /// 2 the result is {2: 1}.
        /// </summary>
        private static Task<Dictionary<byte, long>> GetProcessCountAsync(MongoDBProvider provider,
            byte? specificStatus = null)
        {
            var query = provider.Store.GetCollection<RenvoVio.Workflow.MongoDB.WorkflowProcessInstance>("WorkflowProcessInstance").AsQueryable();
            if (specificStatus.HasValue) {
                // The status filter is applied before grouping, so at most one key can come back.
                query = query.Where(x => x.Status.Status == specificStatus.Value);
            }
            
            return Task.FromResult(query.GroupBy(x => x.Status.Status).Select(x => new
                { x.Key, Count = x.LongCount() }).ToDictionary(x => x.Key, x => x.Count));
        }

        /// <summary>
        /// Dispatches on the provider's runtime type. A null processid and a null or empty
        /// identityid apply no filter, so the whole inbox is returned. Any provider not matched by
        /// a case throws a plain Exception.
        /// </summary>
        public static Task<object> GetInboxAsync(WorkflowRuntime wfruntime, string identityid, Guid? processid)
        {
            switch (wfruntime.PersistenceProvider) {
                case MSSQLProvider mssqlprovider:
                    return GetInboxAsync(mssqlprovider, identityid, processid);
                case PostgreSQLProvider postgresqlProvider:
                    return GetInboxAsync(postgresqlProvider, identityid, processid);
                case MySQLProvider mysqlProvider:
                    return GetInboxAsync(mysqlProvider, identityid, processid);
                case OracleProvider oracleProvider:
                    return GetInboxAsync(oracleProvider, identityid, processid);
                case MongoDBProvider mongoDbProvider:
                    return GetInboxAsync(mongoDbProvider, identityid, processid);
                default:
                    throw new Exception("This provider is unsupported!");
            }
        }

        private static async Task<object> GetInboxAsync(MSSQLProvider provider, string identityid, Guid? processId)
        {
            await using (var connection = provider.OpenConnection()) {
                // Only the table name comes from the provider and is formatted into the text; the
                // filter values always travel as parameters.
                string query = String.Format("SELECT * FROM {0}", provider.WorkflowInbox.ObjectName);
                List<Microsoft.Data.SqlClient.SqlParameter> parameters = new List<Microsoft.Data.SqlClient.SqlParameter>();
                var allParamtersSB = new System.Text.StringBuilder();
                if (processId.HasValue) {
                    // The builder is always empty at this point, so no separator is added; the
                    // check only keeps both clauses the same shape.
                    if (allParamtersSB.Length > 0) {
                        allParamtersSB.Append(" AND ");
                    }

                    // The placeholder name must match the SqlParameter name below, otherwise the
                    // query fails to bind.
                    allParamtersSB.AppendFormat("[ProcessId] = @processId");
                    var param =
                        new Microsoft.Data.SqlClient.SqlParameter("processId", System.Data.SqlDbType.UniqueIdentifier)
                        {
                            Value = processId
                        };
                    parameters.Add(param);
                }

                if (!string.IsNullOrEmpty(identityid)) {
                    if (allParamtersSB.Length > 0) {
                        allParamtersSB.Append(" AND ");
                    }

                    allParamtersSB.AppendFormat("[IdentityId] = @identityid");
                    // The identity is passed as a string parameter, and its database type is
                    // inferred from the value.
                    var param = new Microsoft.Data.SqlClient.SqlParameter("identityid", identityid);
                    parameters.Add(param);
                }

                // The WHERE is added only when at least one clause exists, so with no filters the
                // whole table is read.
                if (allParamtersSB.Length > 0) {
                    query += string.Format(" WHERE {0}", allParamtersSB);
                }

                var result = await provider.WorkflowInbox.SelectAsync(connection, query, parameters.ToArray())
                    .ConfigureAwait(false);
                // A process filter takes precedence: ProcessId is echoed from the argument as a
                // nullable Guid and IdentityId comes from each row. When both filters are given,
                // this branch is used.
                if (processId.HasValue) {
                    return result.Select(c => new { IdentityId = c.IdentityId, ProcessId = processId })
                        .ToList();
                }
                else if (!String.IsNullOrEmpty(identityid)) {
                    // With only an identity filter, every row's IdentityId equals the argument, so
                    // the argument is echoed and only ProcessId is read from the row.
                    return result.Select(c => new { IdentityId = identityid, ProcessId = c.ProcessId })
                        .ToList();
                }
                else {
                    return result.Select(c => new { c.IdentityId, c.ProcessId })
                        .ToList();
                }
            }
        }

        /// <summary>
        /// Same flow as the SQL Server overload, with double-quoted identifiers and the process id
        /// typed as Uuid.
        /// </summary>
        private static async Task<object> GetInboxAsync(PostgreSQLProvider provider, string identityid,
            Guid? processId)
        {
            await using (var connection = provider.OpenConnection()) {
                string query = string.Format("SELECT * FROM {0}", provider.WorkflowInbox.ObjectName);
                var parameters = new List<Npgsql.NpgsqlParameter>();
                var allParamtersSB = new System.Text.StringBuilder();
                if (processId.HasValue) {
                    if (allParamtersSB.Length > 0) {
                        allParamtersSB.Append(" AND ");
                    }

                    allParamtersSB.AppendFormat(@"""ProcessId"" = @processId");
                    var param = new Npgsql.NpgsqlParameter("processId", NpgsqlTypes.NpgsqlDbType.Uuid)
                    {
                        Value = processId
                    };
                    parameters.Add(param);
                }

                if (!string.IsNullOrEmpty(identityid)) {
                    if (allParamtersSB.Length > 0) {
                        allParamtersSB.Append(" AND ");
                    }

                    allParamtersSB.AppendFormat(@"""IdentityId"" = @identityid");
                    var param = new Npgsql.NpgsqlParameter("identityid", identityid);
                    parameters.Add(param);
                }

                if (allParamtersSB.Length > 0) {
                    query += string.Format(" WHERE {0}", allParamtersSB);
                }

                // The parameter array is empty when no filters were given, matching a query
                // without a WHERE clause.
                var result = await provider.WorkflowInbox.SelectAsync(connection, query, parameters.ToArray())
                    .ConfigureAwait(false);
                if (processId.HasValue) {
                    return result.Select(c => new { IdentityId = c.IdentityId, ProcessId = processId })
                        .ToList();
                }
                else if (!String.IsNullOrEmpty(identityid)) {
                    return result.Select(c => new { IdentityId = identityid, ProcessId = c.ProcessId })
                        .ToList();
                }
                else {
                    return result.Select(c => new { c.IdentityId, c.ProcessId })
                        .ToList();
                }
            }
        }

        /// <summary>
        /// Same flow, but the table name comes from DbTableName rather than ObjectName. Identifiers
        /// use backticks, and the process id parameter is declared as Binary with the Guid object
        /// itself as its value.
        /// </summary>
        private static async Task<object> GetInboxAsync(MySQLProvider provider, string identityid, Guid? processId)
        {
            await using (var connection = provider.OpenConnection()) {
                string query = string.Format("SELECT * FROM {0}", provider.WorkflowInbox.DbTableName);
                var parameters = new List<MySqlConnector.MySqlParameter>();
                var allParamtersSB = new System.Text.StringBuilder();
                if (processId.HasValue) {
                    if (allParamtersSB.Length > 0) {
                        allParamtersSB.Append(" AND ");
                    }

                    allParamtersSB.AppendFormat(@"`ProcessId` = @processId");
                    var param = new MySqlConnector.MySqlParameter("processId", MySqlConnector.MySqlDbType.Binary)
                    {
                        Value = processId
                    };
                    parameters.Add(param);
                }

                if (!string.IsNullOrEmpty(identityid)) {
                    if (allParamtersSB.Length > 0) {
                        allParamtersSB.Append(" AND ");
                    }

                    allParamtersSB.AppendFormat(@"`IdentityId` = @identityid");
                    var param = new MySqlConnector.MySqlParameter("identityid", identityid);
                    parameters.Add(param);
                }

                if (allParamtersSB.Length > 0) {
                    query += string.Format(" WHERE {0}", allParamtersSB);
                }

                var result = await provider.WorkflowInbox.SelectAsync(connection, query, parameters.ToArray())
                    .ConfigureAwait(false);
                if (processId.HasValue) {
                    return result.Select(c => new { IdentityId = c.IdentityId, ProcessId = processId })
                        .ToList();
                }
                else if (!String.IsNullOrEmpty(identityid)) {
                    return result.Select(c => new { IdentityId = identityid, ProcessId = c.ProcessId })
                        .ToList();
                }
                else {
                    return result.Select(c => new { c.IdentityId, c.ProcessId })
                        .ToList();
                }
            }
        }

        /// <summary>
        /// Same flow for Oracle, using uppercase quoted column names and colon-prefixed
        /// placeholders.
        /// </summary>
        private static async Task<object> GetInboxAsync(OracleProvider provider, string identityid, Guid? processId)
        {
            await using (var connection = provider.OpenConnection()) {
                string query = String.Format("SELECT * FROM {0}", provider.WorkflowInbox.ObjectName);
                var parameters = new List<Oracle.ManagedDataAccess.Client.OracleParameter>();
                var allParamtersSB = new System.Text.StringBuilder();
                if (processId.HasValue) {
                    if (allParamtersSB.Length > 0) {
                        allParamtersSB.Append(" AND ");
                    }

                    // The placeholder names here must match the OracleParameter names, without the
                    // colon.
                    allParamtersSB.AppendFormat(@"""PROCESSID"" = :processId");
                    // The process id is sent as Raw bytes produced by Guid.ToByteArray, so the
                    // stored column must hold the same byte order for rows to match.
                    var param =
                        new Oracle.ManagedDataAccess.Client.OracleParameter("processId",
                            Oracle.ManagedDataAccess.Client.OracleDbType.Raw)
                        {
                            Value = processId.Value.ToByteArray()
                        };
                    parameters.Add(param);
                }

                if (!string.IsNullOrEmpty(identityid)) {
                    if (allParamtersSB.Length > 0) {
                        allParamtersSB.Append(" AND ");
                    }

                    allParamtersSB.AppendFormat(@"""IDENTITYID"" = :identityid");
                    var param = new Oracle.ManagedDataAccess.Client.OracleParameter("identityid", identityid);
                    parameters.Add(param);
                }

                if (allParamtersSB.Length > 0) {
                    query += String.Format(" WHERE {0}", allParamtersSB);
                }

                // Projection follows the same precedence as the other SQL overloads: process
                // filter first, then identity filter, then raw rows.
                var result = await provider.WorkflowInbox.SelectAsync(connection, query, parameters.ToArray())
                    .ConfigureAwait(false);
                if (processId.HasValue) {
                    return result.Select(c => new { IdentityId = c.IdentityId, ProcessId = processId })
                        .ToList();
                }
                else if (!String.IsNullOrEmpty(identityid)) {
                    return result.Select(c => new { IdentityId = identityid, ProcessId = c.ProcessId })
                        .ToList();
                }
                else {
                    return result.Select(c => new { c.IdentityId, c.ProcessId })
                        .ToList();
                }
            }
        }
        
        /// <summary>
        /// Filters are composed on an IQueryable over the "WorkflowInbox" collection. Each Where
        /// narrows the previous one, so giving both filters means both must match. The query
        /// executes synchronously at ToList, and the result is wrapped in a completed task.
        /// </summary>
        private static Task<object> GetInboxAsync(MongoDBProvider provider, string identityid, Guid? processId)
        {
            var query = provider.Store.GetCollection<RenvoVio.WorkflowServer.Model.MongoDB.WorkflowInbox>("WorkflowInbox").AsQueryable();
                
            if (processId.HasValue)
            {
                // The filter compares against processId.Value, which is safe only because this
                // line runs inside the HasValue check.
                query = query.Where(x => x.ProcessId == processId.Value);
            }

            if (!String.IsNullOrEmpty(identityid))
            {
                query = query.Where(x => x.IdentityId == identityid);
            }

            // Repeats the SQL precedence: a process filter echoes the argument as ProcessId even
            // when an identity filter was also applied.
            if (processId.HasValue)
            {
                // The cast to object is needed because Task.FromResult would otherwise infer the
                // anonymous list type, which does not convert to Task<object>.
                return Task.FromResult((object)query.Select(c => new { c.IdentityId, ProcessId = processId }).ToList());                         
            }
                    
            if (!String.IsNullOrEmpty(identityid))
            {
                return Task.FromResult((object)query.Select(c => new { IdentityId = identityid, c.ProcessId }).ToList());
            }
                    
            // With no filters, every inbox document is returned with both fields read from
            // storage.
            return Task.FromResult((object)query.Select(c => new {c.IdentityId, c.ProcessId}).ToList());                    
        }
    }
}
