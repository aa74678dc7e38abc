/*
 * Lists "outbox" pairs of executor identity and process id taken from the workflow transition
 * history, and writes one process history record per process step. Each public method switches on
 * the runtime's persistence provider type and calls a private overload for that backend. Each SQL
 * overload builds a SELECT DISTINCT with optional parameterised filters on process id and
 * identity, then maps the rows to anonymous objects returned as object. The history writer
 * resolves localized state and command names and a short list of allowed employee names before it
 * inserts the row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using MongoDB.Bson;
using MongoDB.Driver;
using MySqlConnector;
using Npgsql;
using NpgsqlTypes;
using Oracle.ManagedDataAccess.Client;
using RenvoVio.Workflow.Core.Entities;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.Workflow.MongoDB;
using RenvoVio.Workflow.MySQL;
using RenvoVio.Workflow.Oracle;
using RenvoVio.Workflow.PostgreSQL;
using RenvoVio.WorkflowServer.Model.Entity;
using RenvoVio.WorkflowServer.Model.MongoDB;
using WorkflowOutbox = RenvoVio.WorkflowServer.Model.MongoDB.WorkflowOutbox;
using RenvoVio.WorkflowServer.Model.MSSQL;


namespace RenvoVio.WorkflowServer
{
    public static partial class DatabaseOperations
    {
        /// <summary>
        /// The result is untyped: a List of anonymous objects with ExecutorIdentityId and
        /// ProcessId, whichever backend served it. A null processId or a null or empty identityid
        /// means that filter is left out, so with neither given every distinct pair in the history
        /// is returned.
        /// </summary>
        public static Task<object> GetOutboxAsync(WorkflowRuntime wfruntime, string identityid, Guid? processid)
        {
            var provider = wfruntime.PersistenceProvider;

            switch (provider)
            {
                case MSSQLProvider mssqlprovider:
                    return GetOutboxAsync(mssqlprovider, identityid, processid);
                case PostgreSQLProvider postgreSQLProvider:
                    return GetOutboxAsync(postgreSQLProvider, identityid, processid);
                case MySQLProvider mySQLProvider:
                    return GetOutboxAsync(mySQLProvider, identityid, processid);
                case OracleProvider oracleProvider:
                    return GetOutboxAsync(oracleProvider, identityid, processid);
                case MongoDBProvider mongoDBProvider:
                    return GetOutboxAsync(mongoDBProvider, identityid, processid);
                default:
                    // Any provider not matched above, including subclasses of none of these types,
                    // ends here with a plain Exception rather than an empty result.
                    throw new Exception("This provider is unsupported!");
            }
        }

        /// <summary>
        /// Opens its own connection, disposed when the method returns, and queries the transition
        /// history table named by the provider's ObjectName.
        /// </summary>
        private static async Task<object> GetOutboxAsync(MSSQLProvider provider, string identityid, Guid? processId)
        {
            using var connection = provider.OpenConnection();
            var query = new StringBuilder($"SELECT DISTINCT ProcessId, ExecutorIdentityId FROM {provider.WorkflowProcessTransitionHistory.ObjectName}");

            var sqlParameters = new List<SqlParameter>();

            var where = new StringBuilder();

            // The separator check keeps the first condition free of a leading AND. With both
            // filters the clause reads "[ProcessId] = @processId AND [ExecutorIdentityId] =
            // @identityid".
            if (processId != null)
            {
                where.Append(where.Length > 0 ? " AND " : "");
                where.AppendFormat(CultureInfo.InvariantCulture, "[ProcessId] = @processId");
                SqlParameter processid = new SqlParameter("processId", SqlDbType.UniqueIdentifier) { Value = processId };
                sqlParameters.Add(processid);
            }

            // An empty string counts like null here, so "" never filters on a blank executor.
            if (!string.IsNullOrEmpty(identityid))
            {
                where.Append(where.Length > 0 ? " AND " : "");
                where.AppendFormat(CultureInfo.InvariantCulture, "[ExecutorIdentityId] = @identityid");
                var identityId = new SqlParameter("identityid", identityid);
                sqlParameters.Add(identityId);
            }

            // The WHERE keyword is added only when at least one filter was set, so a call with no
            // filters queries the whole table.
            if (where.Length > 0)
            {
                query.AppendFormat(CultureInfo.InvariantCulture, " WHERE {0}", where.ToString());
            }


            var processTransitionHistoryEntities = await provider.WorkflowProcessTransitionHistory.SelectAsync(connection, query.ToString(), sqlParameters.ToArray()).ConfigureAwait(false);

            // When filtering by process, every row has that process id, so the argument (typed
            // Guid?) is echoed into ProcessId instead of the row value. The anonymous type
            // therefore carries a nullable ProcessId in this branch only.
            if (processId != null)
            {
                return processTransitionHistoryEntities.Select(c => new { c.ExecutorIdentityId, ProcessId = processId }).ToList();
            }
            // Filtering only by identity echoes the caller's identityid string, and each row
            // supplies its own ProcessId.
            if (!string.IsNullOrEmpty(identityid))
            {
                return processTransitionHistoryEntities.Select(c => new { ExecutorIdentityId = identityid, c.ProcessId }).ToList();
            }

            // With no filters both values come from the rows.
            return processTransitionHistoryEntities.Select(c => new { c.ExecutorIdentityId, c.ProcessId }).ToList();
        }

        /// <summary>
        /// Same flow as the SQL Server overload, with double-quoted identifiers as PostgreSQL
        /// expects for mixed-case column names.
        /// </summary>
        private static async Task<object> GetOutboxAsync(PostgreSQLProvider provider, string identityid, Guid? processId)
        {
            using var connection = provider.OpenConnection();
            
            var query = new StringBuilder($"SELECT DISTINCT \"ExecutorIdentityId\", \"ProcessId\" FROM {provider.WorkflowProcessTransitionHistory.ObjectName}");

            var sqlParameters = new List<NpgsqlParameter>();

            var where = new StringBuilder();

            if (processId != null)
            {
                where.Append(where.Length > 0 ? " AND " : "");
                where.AppendFormat(CultureInfo.InvariantCulture, "\"ProcessId\" = @processId");
                // The process id goes in as a uuid-typed parameter, so the comparison is uuid
                // against uuid.
                NpgsqlParameter processid = new NpgsqlParameter("processId", NpgsqlDbType.Uuid) { Value = processId };
                sqlParameters.Add(processid);
            }

            if (!string.IsNullOrEmpty(identityid))
            {
                where.Append(where.Length > 0 ? " AND " : "");
                where.AppendFormat(CultureInfo.InvariantCulture, "\"ExecutorIdentityId\" = @identityid");
                var identityId = new NpgsqlParameter("identityid", identityid);
                sqlParameters.Add(identityId);
            }

            if (where.Length > 0)
            {
                query.AppendFormat(CultureInfo.InvariantCulture, " WHERE {0}", where.ToString());
            }

            var processTransitionHistoryEntities = await provider.WorkflowProcessTransitionHistory.SelectAsync(connection, query.ToString(), sqlParameters.ToArray()).ConfigureAwait(false);

            if (processId != null)
            {
                return processTransitionHistoryEntities.Select(c => new { c.ExecutorIdentityId, ProcessId = processId }).ToList();
            }
            if (!string.IsNullOrEmpty(identityid))
            {
                return processTransitionHistoryEntities.Select(c => new { ExecutorIdentityId = identityid, c.ProcessId }).ToList();
            }

            return processTransitionHistoryEntities.Select(c => new { c.ExecutorIdentityId, c.ProcessId }).ToList();
        }

        /// <summary>
        /// Same flow again, but the table is named through DbTableName instead of ObjectName, and
        /// identifiers are quoted with backticks.
        /// </summary>
        private static async Task<object> GetOutboxAsync(MySQLProvider provider, string identityid, Guid? processId)
        {
            using var connection = provider.OpenConnection();
            
            var query = new StringBuilder($"SELECT DISTINCT `ExecutorIdentityId`, `ProcessId` FROM {provider.WorkflowProcessTransitionHistory.DbTableName}");

            var sqlParameters = new List<MySqlParameter>();

            var where = new StringBuilder();

            if (processId != null)
            {
                where.Append(where.Length > 0 ? " AND " : "");
                where.AppendFormat(CultureInfo.InvariantCulture, "`ProcessId` = @processId");
                // The Guid is bound with a Binary db type, so matching depends on how the
                // connector converts a Guid for binary columns.
                MySqlParameter processid = new MySqlParameter("processId", MySqlDbType.Binary) { Value = processId };
                sqlParameters.Add(processid);
            }

            if (!string.IsNullOrEmpty(identityid))
            {
                where.Append(where.Length > 0 ? " AND " : "");
                where.AppendFormat(CultureInfo.InvariantCulture, "`ExecutorIdentityId` = @identityid");
                var identityId = new MySqlParameter("identityid", identityid);
                sqlParameters.Add(identityId);
            }

            if (where.Length > 0)
            {
                query.AppendFormat(CultureInfo.InvariantCulture, " WHERE {0}", where.ToString());
            }

            var processTransitionHistoryEntities = await provider.WorkflowProcessTransitionHistory.SelectAsync(connection, query.ToString(), sqlParameters.ToArray()).ConfigureAwait(false);

            if (processId != null)
            {
                return processTransitionHistoryEntities.Select(c => new { c.ExecutorIdentityId, ProcessId = processId }).ToList();
            }
            if (!string.IsNullOrEmpty(identityid))
            {
                return processTransitionHistoryEntities.Select(c => new { ExecutorIdentityId = identityid, c.ProcessId }).ToList();
            }

            return processTransitionHistoryEntities.Select(c => new { c.ExecutorIdentityId, c.ProcessId }).ToList();
        }

        /// <summary>
        /// Same flow with Oracle ":name" bind variables.
        /// </summary>
        private static async Task<object> GetOutboxAsync(OracleProvider provider, string identityid, Guid? processId)
        {
            using var connection = provider.OpenConnection();
            
            // The unquoted column names in the SELECT fold to upper case in Oracle, so they name
            // the same columns as the quoted upper-case ones in the WHERE clause.
            var query = new StringBuilder($"SELECT DISTINCT ExecutorIdentityId, ProcessId FROM {provider.WorkflowProcessTransitionHistory.ObjectName}");

            var sqlParameters = new List<OracleParameter>();
            

            var where = new StringBuilder();

            if (processId != null)
            {
                where.Append(where.Length > 0 ? " AND " : "");
                where.AppendFormat(CultureInfo.InvariantCulture, "\"PROCESSID\" = :processId");
                // RAW takes bytes, so the Guid is converted with ToByteArray. That yields .NET's
                // mixed byte order (the first three fields little-endian), so stored values must
                // use the same order to match.
                OracleParameter processid = new OracleParameter("processId", OracleDbType.Raw) { Value = processId.Value.ToByteArray() };
                sqlParameters.Add(processid);
            }

            if (!string.IsNullOrEmpty(identityid))
            {
                where.Append(where.Length > 0 ? " AND " : "");
                where.AppendFormat(CultureInfo.InvariantCulture, "\"EXECUTORIDENTITYID\" = :identityid");
                // Type is inferred from the string value.
                var identityId = new OracleParameter("identityid", identityid);
                sqlParameters.Add(identityId);
            }

            if (where.Length > 0)
            {
                query.AppendFormat(CultureInfo.InvariantCulture, " WHERE {0}", where.ToString());
            }

            var processTransitionHistoryEntities = await provider.WorkflowProcessTransitionHistory.SelectAsync(connection, query.ToString(), sqlParameters.ToArray()).ConfigureAwait(false);

            if (processId != null)
            {
                return processTransitionHistoryEntities.Select(c => new { c.ExecutorIdentityId, ProcessId = processId }).ToList();
            }
            if (!string.IsNullOrEmpty(identityid))
            {
                return processTransitionHistoryEntities.Select(c => new { ExecutorIdentityId = identityid, c.ProcessId }).ToList();
            }

            return processTransitionHistoryEntities.Select(c => new { c.ExecutorIdentityId, c.ProcessId }).ToList();
        }

        /// <summary>
        /// No connection is opened here. The query runs on the provider's Mongo store through the
        /// driver's LINQ support.
        /// </summary>
        private static Task<object> GetOutboxAsync(MongoDBProvider provider, string identityid, Guid? processId)
        {
            // The collection name is fixed, and documents are read as the MongoDB WorkflowOutbox
            // model, aliased above to avoid clashing with other types of that name.
            var collection = provider.Store.GetCollection<WorkflowOutbox>("WorkflowProcessTransitionHistory").AsQueryable();
            if (processId != null)
            {
                // Filters are chained onto the queryable, so both may apply and the driver
                // translates them into one query.
                collection = collection.Where(x => x.ProcessId == processId.Value);
            }
            if (!string.IsNullOrEmpty(identityid))
            {
                collection = collection.Where(x => x.ExecutorIdentityId == identityid);
            }
            // Distinct is applied to the documents before the projection. ToList on the next line
            // runs the query synchronously, and the list is wrapped in completed tasks below.
            var processTransitionHistoryEntities = collection.Distinct();
            var result = processTransitionHistoryEntities.Select(x => new { x.ExecutorIdentityId, x.ProcessId }).ToList();
            if (processId != null)
            {
                // These branches mirror the SQL overloads: the given process id or identity is
                // echoed, and a given process id again comes out as a nullable Guid.
                return System.Threading.Tasks.Task.FromResult<object>(result.Select(c => new { c.ExecutorIdentityId, ProcessId = processId }).ToList());
            }
            if (!string.IsNullOrEmpty(identityid))
            {
                return System.Threading.Tasks.Task.FromResult<object>(result.Select(c => new { ExecutorIdentityId = identityid, c.ProcessId }).ToList());
            }

            return System.Threading.Tasks.Task.FromResult<object>(result.Select(c => new { c.ExecutorIdentityId, c.ProcessId }).ToList());
        }

        /// <summary>
        /// Dispatches on provider type like GetOutboxAsync and returns the backend overload's task.
        /// </summary>
        public static Task WriteProcessHistoryAsync(WorkflowRuntime wfruntime, ProcessInstance pi)
        {
            var provider = wfruntime.PersistenceProvider;

            switch (provider)
            {
                case MSSQLProvider mssqlProvider:
                    return WriteProcessHistoryAsync(wfruntime, mssqlProvider, pi);
                case PostgreSQLProvider postgreSQLProvider:
                    return WriteProcessHistoryAsync(wfruntime, postgreSQLProvider, pi);
                case MySQLProvider mySQLProvider:
                    return WriteProcessHistoryAsync(wfruntime, mySQLProvider, pi);
                case OracleProvider oracleProvider:
                    return WriteProcessHistoryAsync(wfruntime, oracleProvider, pi);
                case MongoDBProvider mongoDBProvider:
                    return WriteProcessHistoryAsync(wfruntime, mongoDBProvider, pi);
                default:
                    throw new Exception("This provider is unsupported!");
            }
        }

        /// <summary>
        /// Builds one WorkflowServerProcessHistoryEntity with a fresh Guid id and inserts it
        /// through the provider's WorkflowServerProcessHistory accessor.
        /// </summary>
        private static async Task WriteProcessHistoryAsync(WorkflowRuntime wfruntime, MSSQLProvider provider, ProcessInstance processInstance)
        {
            // A null identity list writes nothing. An empty list still writes a row, with
            // AllowedToEmployeeNames set to an empty string.
            if (processInstance.IdentityIds == null)
                return;

            // A blank CurrentState falls back to the raw activity name. Otherwise the runtime's
            // localized state name for this process is used.
            var currentstate = string.IsNullOrWhiteSpace(processInstance.CurrentState) ?
                processInstance.CurrentActivityName :
                await wfruntime
                    .GetLocalizedStateNameAsync(processInstance.ProcessId, processInstance.CurrentState)
                    .ConfigureAwait(false);

            // The destination follows the same rule, using the executed activity's state or, if
            // that is blank, its name.
            var nextState = string.IsNullOrWhiteSpace(processInstance.ExecutedActivityState) ?
                processInstance.ExecutedActivity.Name :
                await wfruntime.GetLocalizedStateNameAsync(processInstance.ProcessId, processInstance.ExecutedActivityState).ConfigureAwait(false);

            // The command name is always localized, with no fallback.
            var command = await wfruntime
                .GetLocalizedCommandNameAsync(processInstance.ProcessId, processInstance.CurrentCommand).ConfigureAwait(false);

            // The localization lookups above finish before the connection opens. The employee-name
            // lookup in the initializer and the insert then run while it is open.
            using var connection = provider.OpenConnection();
            
            var phe = new WorkflowServerProcessHistoryEntity
            {
                Id = Guid.NewGuid(),
                AllowedToEmployeeNames = await GetAllowedToEmployeeNamesAsync(wfruntime, processInstance.IdentityIds).ConfigureAwait(false),
                DestinationState = nextState,
                ProcessId = processInstance.ProcessId,
                InitialState = currentstate,
                Command = command
            };
            await provider.WorkflowServerProcessHistory().InsertAsync(connection, phe).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds a display string of who may act next. The first five ids are resolved to user
        /// names, the rest are collapsed into a trailing marker.
        /// </summary>
        private static async Task<string> GetAllowedToEmployeeNamesAsync(WorkflowRuntime wfruntime, List<string> ids)
        {
            // Null or empty input yields an empty string, not null.
            if (ids == null || !ids.Any())
                return string.Empty;

            List<Guid> guidIsd = new List<Guid>();
            // One unparseable id stops the lookup, and all the raw ids are joined as they came,
            // with no five-id limit.
            foreach (var id in ids)
            {
                if (!Guid.TryParse(id, out var uid))
                {
                    //Если есть пользователь не со входом
                    return string.Join(", ", ids);
                }
                guidIsd.Add(uid);
            }

            // Take(5) keeps the order of the input list, so the first five ids are looked up one
            // after another, each awaited in turn.
            var topUsers = guidIsd.Take(5).ToList();
            var topUserNames = new List<string>();

            foreach (var u in topUsers)
            {
                var user = await GetUserAsync(wfruntime, u).ConfigureAwait(false);
                // Users not found, or found without a name, are skipped without leaving a gap in
                // the output.
                if (!string.IsNullOrEmpty(user?.Name))
                    topUserNames.Add(user.Name);
            }
            // Duplicate names are removed and the rest sorted with the default string comparer.
            // Ids of users named "Bob", "Ann" and "Bob" give "Ann, Bob".
            var namesStr = string.Join(", ", topUserNames.Distinct().OrderBy(n=>n));
            // This is true only when more than five ids parsed. With seven ids, five are looked up
            // and ",..." is appended with no leading space, as in "Ann, Bob,...".
            if(topUsers.Count < guidIsd.Count)
                return namesStr + ",...";
            else
                return namesStr;
        }
    }
}
