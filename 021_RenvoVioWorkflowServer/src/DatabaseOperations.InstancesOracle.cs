/*
 * Lists workflow process instances from an Oracle store, with filtering, free-text search, sorting
 * and paging, and loads the full details of a single instance. GetInstancesAsync collects WHERE
 * fragments, join clauses and bind parameters in separate lists, then builds one FROM clause that
 * both a COUNT query and a paged SELECT reuse on the same command. Each result row becomes a
 * dictionary keyed by the requested column names. Filter terms and sort columns are checked
 * against fixed sets before they reach the SQL text, and filter values are passed as bind
 * parameters. Small helpers turn filter terms and date ranges into MongoDB query pieces, and
 * GetInstanceInfoAsync combines an instance's parameters, history, status and subprocess tree.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Core.Bus;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Entities;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Subprocess;
using RenvoVio.Workflow.MongoDB;
using RenvoVio.Workflow.MSSQL;
using RenvoVio.Workflow.MySQL;
using RenvoVio.Workflow.Oracle;
using RenvoVio.Workflow.PostgreSQL;
using RenvoVio.WorkflowServer.Model;
using Oracle.ManagedDataAccess.Client;
using WorkflowProcessInstance = RenvoVio.WorkflowServer.Model.WorkflowProcessInstance;

namespace RenvoVio.WorkflowServer
{
    public static partial class DatabaseOperations
    {
        /// <summary>
        /// Comparison operators that may be placed verbatim into the SQL text of a column filter;
        /// the match ignores case, so "LIKE" is accepted as well as "like".
        /// </summary>
        private static readonly HashSet<string> AllowedOracleFilterTerms =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "=", ">", ">=", "<", "<=", "!=", "<>", "like", "not like"
            };

        /// <summary>
        /// Returns the requested page of rows along with the total number of matching rows. The
        /// count is taken before paging is applied, so it covers every match rather than only the
        /// page.
        /// </summary>
        private static async Task<GetInstancesResults> GetInstancesAsync(OracleProvider provider,
            DatabaseOperationsInstanceOptions options, WorkflowRuntime workflowRuntime)
        {
            var conditions = new List<string>();
            var leftJoins = new List<string>();
            var parameters = new List<OracleParameter>();
            StringBuilder where = new StringBuilder();

            // A single process id is bound as RAW from Guid.ToByteArray, so it compares against
            // the stored byte layout of the Id column.
            if (options.ProcessId != null)
            {
                conditions.Add(
                    $"{provider.WorkflowProcessInstance.ObjectName}.Id = :processId");

                parameters.Add(new OracleParameter("processId", OracleDbType.Raw)
                {
                    Value = options.ProcessId.Value.ToByteArray()
                });
            }

            // The scheme list is written straight into `where` rather than into `conditions`, so
            // it always comes first in the final WHERE clause. Each code gets its own bind name,
            // code0 through codeN.
            if (options.Schemes != null && options.Schemes.Count > 0)
            {
                string[] ids = options.Schemes.ToArray();
                string[] paramNames = new string[ids.Length];

                for (int i = 0; i < ids.Length; i++)
                {
                    paramNames[i] = $"code{i}";
                    parameters.Add(new OracleParameter(paramNames[i], OracleDbType.NVarchar2)
                    {
                        Value = ids[i]
                    });
                }

                // For three schemes this gives ":code0,:code1,:code2".
                string paramPlaceholders = string.Join(",", paramNames.Select(p => ":" + p).ToArray());


                var schemesCondition =
                    $"({provider.WorkflowProcessScheme.ObjectName}.SchemeCode in ({paramPlaceholders}))";
                where.Append(schemesCondition);
            }

            // FormData selects which instances the identity sees; it only applies when an
            // IdentityId is supplied.
            if (!string.IsNullOrEmpty(options.IdentityId))
            {
                switch (options.FormData)
                {
                    case "all":
                        break;
                    case "my":
                        // This adds a filter to the caller's options.Filter list, which the filter
                        // loop below then handles like any other creatorIdentity filter.
                        options.Filter.Add(new Dictionary<string, object>
                            { ["column"] = "creatorIdentity", ["value"] = options.IdentityId });
                        break;
                    case "inbox":
                        // Added to the join list even though it is an INNER JOIN, so only
                        // instances that have an inbox row for this identity remain.
                        leftJoins.Add(
                            $"INNER JOIN {provider.WorkflowInbox.ObjectName} ON {provider.WorkflowInbox.ObjectName}.PROCESSID = {provider.WorkflowProcessInstance.ObjectName}.ID AND {provider.WorkflowInbox.ObjectName}.IDENTITYID = :identityId");
                        parameters.Add(new OracleParameter("identityId", OracleDbType.Varchar2)
                        {
                            Value = options.IdentityId
                        });
                        break;
                    case "outbox":
                        // Matches instances on which this identity executed at least one
                        // transition. Using EXISTS keeps each instance to one row, however many
                        // transitions match.
                        conditions.Add(
                            $"EXISTS (SELECT 1 FROM {provider.WorkflowProcessTransitionHistory.ObjectName} WHERE {provider.WorkflowProcessInstance.ObjectName}.ID = {provider.WorkflowProcessTransitionHistory.ObjectName}.PROCESSID AND {provider.WorkflowProcessTransitionHistory.ObjectName}.EXECUTORIDENTITYID = :executorId)");
                        parameters.Add(new OracleParameter("executorId", OracleDbType.Varchar2)
                        {
                            Value = options.IdentityId
                        });
                        break;
                    default:
                        // An unrecognised FormData value returns a result with null items and a
                        // count of zero, without touching the database.
                        return new GetInstancesResults(null, 0);
                }
            }

            // counter numbers only the filters that have a column, because the `continue` below
            // skips the increment. It keeps aliases and bind names unique per filter.
            int counter = 0;
            foreach (var filter in options.Filter)
            {
                var column = filter.ContainsKey("column") ? filter["column"]?.ToString() : null;

                if (string.IsNullOrEmpty(column))
                {
                    continue;
                }

                var term = filter.ContainsKey("term") ? filter["term"]?.ToString() : null;
                if (string.IsNullOrEmpty(term))
                {
                    term = "=";
                }

                // The term is placed verbatim into SQL, so anything outside the whitelist stops
                // the whole query with an exception.
                if (!AllowedOracleFilterTerms.Contains(term))
                {
                    throw new InvalidOperationException("Unknown filter term: " + term);
                }

                object value = filter.ContainsKey("value") ? filter["value"] : null;

                if (DatabaseOperationsInstanceOptions.SystemColumns.Contains(column))
                {
                    // System-column parameters are named after the column and the counter, so two
                    // filters on the same system column get distinct bind names.
                    var paramName = column + "_PF" + counter;
                    // Only int values are bound as Int32; any other value, including null or long,
                    // is bound as Varchar2.
                    var paramType = value is int ? OracleDbType.Int32 : OracleDbType.Varchar2;
                    conditions.Add(
                        $"{GetInstancesOracleTableAlias(provider, column, counter)}.{GetInstancesColumn(column)} {term} :{paramName}");
                    parameters.Add(new OracleParameter(paramName, paramType)
                    {
                        Value = value
                    });
                }
                else
                {
                    // A column that is not also selected needs its own join to the persistence
                    // table, aliased with this filter's counter. The parameter name is embedded as
                    // a literal with single quotes doubled.
                    if (!options.Columns.Contains(column))
                    {
                        leftJoins.Add(
                            $"LEFT JOIN {provider.WorkflowProcessInstancePersistence.ObjectName} {GetInstancesOracleTableAlias(provider, column, counter)} ON {GetInstancesOracleTableAlias(provider, column, counter)}.ProcessId = {provider.WorkflowProcessInstance.ObjectName}.Id AND {GetInstancesOracleTableAlias(provider, column, counter)}.ParameterName = '{column.Replace("'", "''")}'");
                    }

                    // Selected columns are joined once in the column loop below, so their filter
                    // condition uses index 0 for the alias instead of this filter's counter.
                    var tableIndex = options.Columns.Contains(column) ? 0 : counter;
                    if (value is string)
                    {
                        // The stored value is compared as text, and the bound string is wrapped in
                        // double quotes: abc is bound as "abc". This fits the read path below,
                        // which parses stored strings with DynamicParameter.ParseJson.
                        conditions.Add(
                            $"TO_CHAR({GetInstancesOracleTableAlias(provider, column, tableIndex)}.{GetInstancesColumn(column)}) {term} :{GetInstancesOracleTableAlias(provider, column, counter)}");
                        parameters.Add(new OracleParameter(GetInstancesOracleTableAlias(provider, column, counter),
                            OracleDbType.Varchar2) { Value = $"\"{value}\"" });
                    }
                    else if (value is int || value is long)
                    {
                        // Numbers are also compared against TO_CHAR of the stored value, so the
                        // bound number is compared as text and not as a number.
                        conditions.Add(
                            $"TO_CHAR({GetInstancesOracleTableAlias(provider, column, tableIndex)}.{GetInstancesColumn(column)}) {term} :{GetInstancesOracleTableAlias(provider, column, counter)}");
                        parameters.Add(new OracleParameter(GetInstancesOracleTableAlias(provider, column, counter),
                            value is long ? OracleDbType.Int64 : OracleDbType.Int32) { Value = value });
                    }
                    else if (value == null)
                    {
                        // A null value turns "=" into IS NULL. Every other term, including ">" or
                        // "like", becomes IS NOT NULL.
                        if (term == "=")
                        {
                            conditions.Add(GetInstancesOracleTableAlias(provider, column, tableIndex) + "." +
                                           GetInstancesColumn(column) + " is null");
                        }
                        else
                        {
                            conditions.Add(GetInstancesOracleTableAlias(provider, column, tableIndex) + "." +
                                           GetInstancesColumn(column) + " is not null");
                        }
                    }
                    else
                    {
                        // Any other value type, such as bool, double or DateTime, aborts the
                        // query.
                        throw new Exception("The " + value.GetType().Name + " type is unsupported!");
                    }
                }

                counter++;
            }

            // The status must parse as a byte. Any other non-blank text cannot match a status, so
            // an empty result is returned at once. The condition refers to the status table, which
            // is joined near the end.
            if (byte.TryParse(options.Status, out var status))
            {
                conditions.Add($"{provider.WorkflowProcessInstanceStatus.ObjectName}.Status = :instanceStatus");
                parameters.Add(new OracleParameter("instanceStatus", status));
            }
            else if (!string.IsNullOrWhiteSpace(options.Status))
            {
                return GetInstancesResults.Empty();
            }

            if (options.FromCreationDate.HasValue)
            {
                // Each date bound is first passed through ConvertUtcDateTime with the runtime
                // before it is compared with the stored CreationDate or LastTransitionDate.
                var fromCreateOn = ConvertUtcDateTime(workflowRuntime, options.FromCreationDate.Value);
                conditions.Add(provider.WorkflowProcessInstance.ObjectName + ".CreationDate >= :fromCreateOn");
                parameters.Add(new OracleParameter("fromCreateOn", fromCreateOn));
            }

            if (options.ToCreationDate.HasValue)
            {
                var toCreateOn = ConvertUtcDateTime(workflowRuntime, options.ToCreationDate.Value);
                conditions.Add(provider.WorkflowProcessInstance.ObjectName + ".CreationDate <= :toCreateOn");
                parameters.Add(new OracleParameter("toCreateOn", toCreateOn));
            }

            if (options.FromLastTransitionDate.HasValue)
            {
                var fromModifiedOn = ConvertUtcDateTime(workflowRuntime, options.FromLastTransitionDate.Value);
                conditions.Add(provider.WorkflowProcessInstance.ObjectName + ".LastTransitionDate >= :fromModifiedOn");
                parameters.Add(new OracleParameter("fromModifiedOn", fromModifiedOn));
            }

            if (options.ToLastTransitionDate.HasValue)
            {
                var toModifiedOn = ConvertUtcDateTime(workflowRuntime, options.ToLastTransitionDate.Value);
                conditions.Add(provider.WorkflowProcessInstance.ObjectName + ".LastTransitionDate <= :toModifiedOn");
                parameters.Add(new OracleParameter("toModifiedOn", toModifiedOn));
            }

            if (!string.IsNullOrEmpty(options.TenantId))
            {
                conditions.Add($"{provider.WorkflowProcessInstance.ObjectName}.TenantId = :tenantId");
                parameters.Add(new OracleParameter("tenantId", options.TenantId));
            }

            if (!string.IsNullOrEmpty(options.SchemeCode))
            {
                conditions.Add($"{provider.WorkflowProcessScheme.ObjectName}.SchemeCode = :schemeCode");
                parameters.Add(new OracleParameter("schemeCode", options.SchemeCode));
            }

            if (!string.IsNullOrEmpty(options.ActivityName))
            {
                conditions.Add($"{provider.WorkflowProcessInstance.ObjectName}.ACTIVITYNAME = :activityName");
                parameters.Add(new OracleParameter("activityName", options.ActivityName));
            }

            if (!string.IsNullOrEmpty(options.StateName))
            {
                conditions.Add($"{provider.WorkflowProcessInstance.ObjectName}.STATENAME = :stateName");
                parameters.Add(new OracleParameter("stateName", options.StateName));
            }

            // One search parameter is shared by every search condition built below; BindByName
            // lets a single bound value fill every :search placeholder.
            if (!string.IsNullOrEmpty(options.Search))
            {
                parameters.Add(new OracleParameter("search", options.Search));
            }

            var searchConditions = new List<string>();
            // Each selected non-system column gets a persistence-table join under its default
            // alias, which the SELECT list, the search conditions and the sort all use.
            foreach (var column in options.Columns)
            {
                if (!DatabaseOperationsInstanceOptions.SystemColumns.Contains(column))
                {
                    leftJoins.Add(
                        $"LEFT JOIN {provider.WorkflowProcessInstancePersistence.ObjectName} {GetInstancesOracleTableAlias(provider, column)} ON {GetInstancesOracleTableAlias(provider, column)}.ProcessId = {provider.WorkflowProcessInstance.ObjectName}.Id AND {GetInstancesOracleTableAlias(provider, column)}.ParameterName = '{column.Replace("'", "''")}'");
                }

                if (!string.IsNullOrEmpty(options.Search))
                {
                    if (column == "Id")
                    {
                        // Rebuilds the .NET Guid text from the RAW bytes, because ToByteArray
                        // stores the first three groups in reversed byte order. For Guid
                        // 00112233-4455-6677-8899-aabbccddeeff, RAWTOHEX gives
                        // 33221100554477668899AABBCCDDEEFF, and picking chars 7,5,3,1 | 11,9 |
                        // 15,13 | 17-20 | 21- restores "00112233-4455-6677-8899-aabbccddeeff".
                        searchConditions.Add($"instr(lower(substr(RAWTOHEX({provider.WorkflowProcessInstance.ObjectName}.Id), 7, 2) || " +
                                             $"substr(RAWTOHEX({provider.WorkflowProcessInstance.ObjectName}.Id), 5, 2) || " +
                                             $"substr(RAWTOHEX({provider.WorkflowProcessInstance.ObjectName}.Id), 3, 2) ||" +
                                             $"substr(RAWTOHEX({provider.WorkflowProcessInstance.ObjectName}.Id), 1, 2) || '-' ||" +
                                             $"substr(RAWTOHEX({provider.WorkflowProcessInstance.ObjectName}.Id), 11, 2) ||" +
                                             $"substr(RAWTOHEX({provider.WorkflowProcessInstance.ObjectName}.Id), 9, 2) || '-' ||" +
                                             $"substr(RAWTOHEX({provider.WorkflowProcessInstance.ObjectName}.Id), 15, 2) ||" +
                                             $"substr(RAWTOHEX({provider.WorkflowProcessInstance.ObjectName}.Id), 13, 2) || '-' ||" +
                                             $"substr(RAWTOHEX({provider.WorkflowProcessInstance.ObjectName}.Id), 17, 4) || '-' ||" +
                                             $"substr(RAWTOHEX({provider.WorkflowProcessInstance.ObjectName}.Id), 21)), lower(:search)) > 0");
                    }
                    else
                    {
                        // Search is a substring match that ignores case, and a row matches if any
                        // one selected column contains the text.
                        searchConditions.Add($"instr(lower({GetInstancesOracleTableAlias(provider, column)}.{GetInstancesColumn(column)}), lower(:search)) > 0");
                    }
                }
            }

            // Filters are ANDed together, while search conditions are ORed among themselves and
            // then ANDed with the rest. For example: (schemes) AND (a AND b) AND (s1 OR s2).
            if (conditions.Count > 0)
            {
                if (where.Length > 0)
                    where.Append(" AND ");


                where.AppendFormat("({0})", string.Join(" AND ", conditions));
            }

            if (searchConditions.Count > 0)
            {
                if (where.Length > 0)
                    where.Append(" AND ");


                where.AppendFormat("({0})", string.Join(" OR ", searchConditions));
            }

            // Without a Sort value, rows are ordered by process Id, so paging stays stable.
            var querySort = " ORDER BY " + provider.WorkflowProcessInstance.ObjectName + ".Id";
            if (!string.IsNullOrWhiteSpace(options.Sort))
            {
                var sortData = options.Sort.Split(' ');

                var sortCol = sortData[0];

                // Only the first letter is upper-cased before the check. The check itself ignores
                // case, so "creationDate desc" and "CreationDate desc" are both accepted.
                sortCol = sortCol.First().ToString().ToUpper() + sortCol.Substring(1);

                if (!DatabaseOperationsInstanceOptions.SystemColumns.Any(c =>
                        c.Equals(sortCol, StringComparison.OrdinalIgnoreCase)) &&
                    !options.Columns.Any(c => c.Equals(sortCol, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidOperationException("Unknown sort column: " + sortCol);
                }

                var sortDir = string.Empty;
                // Only asc or desc is copied into the SQL. Any other second word is dropped,
                // leaving Oracle's default ascending order.
                if (sortData.Length > 1 &&
                    (sortData[1].Equals("asc", StringComparison.OrdinalIgnoreCase) ||
                     sortData[1].Equals("desc", StringComparison.OrdinalIgnoreCase)))
                    sortDir = sortData[1];

                querySort =
                    $" ORDER BY {GetInstancesOracleTableAlias(provider, sortCol)}.{GetInstancesColumn(sortCol)} {sortDir}";
            }

            List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();

            long count = 0;


            // The status and scheme joins are added last. The status filter and the scheme
            // conditions refer to these tables, so these joins are required whenever those
            // conditions are used.
            leftJoins.Add(
                $"LEFT JOIN {provider.WorkflowProcessInstanceStatus.ObjectName} ON {provider.WorkflowProcessInstanceStatus.ObjectName}.Id = {provider.WorkflowProcessInstance.ObjectName}.Id");
            leftJoins.Add(
                $"LEFT JOIN {provider.WorkflowProcessScheme.ObjectName} ON {provider.WorkflowProcessScheme.ObjectName}.Id = {provider.WorkflowProcessInstance.ObjectName}.SchemeId");


            // This text serves as the FROM clause for both the count query and the page query, so
            // both queries see the same joins and conditions.
            var query = new StringBuilder($"{provider.WorkflowProcessInstance.ObjectName} ");
            query.Append(string.Join(" ", leftJoins));
            if (where.Length > 0)
            {
                query.Append(" WHERE ");
                query.Append(where);
            }

            await using (var connection = provider.OpenConnection())
            {
                // The connection is opened only if OpenConnection returned it closed.
                if (connection.State != ConnectionState.Open)
                {
                    await connection.OpenAsync();
                }

                await using (var command = new OracleCommand(
                                 $"SELECT COUNT({provider.WorkflowProcessInstance.ObjectName}.Id) FROM {query}",
                                 connection))
                {
                    // Binding by name is needed because parameters are added in an order unrelated
                    // to their placeholders, and :search can appear several times.
                    command.BindByName = true;
                    // Fresh OracleParameter objects are created from each name, type and value, so
                    // the objects in the list are never attached to this command.
                    command.Parameters.AddRange(parameters.Select(c =>
                        new OracleParameter(c.ParameterName, c.OracleDbType) { Value = c.Value }).ToArray());

                    var scalar = await command.ExecuteScalarAsync().ConfigureAwait(false);
                    // The scalar is converted through Int32 before it is stored in the long count.
                    count = Convert.ToInt32(scalar);

                    // The second query runs only when something matched; otherwise items stays an
                    // empty list rather than null.
                    if (count > 0)
                    {
                        var selectColumns = options.Columns.ToList();
                        // Columns are aliased C0, C1 and so on by position. The reader below maps
                        // them back to names by the same index.
                        var columns = string.Join(", ",
                            selectColumns.Select((c, index) => string.Format("{0}.{1} as C{2}",
                                GetInstancesOracleTableAlias(provider, c), GetInstancesColumn(c), index)));

                        var queryTake = @$"SELECT {columns} FROM {query} {querySort}";

                        // Paging applies only when Take is at least 1. With Take 0, every matching
                        // row is returned and Skip is ignored.
                        if (options.Take >= 1)
                        {
                            queryTake += $" OFFSET {options.Skip} ROWS FETCH NEXT {options.Take} ROWS ONLY";
                        }

                        // The page query reuses the command and its bound parameters, since it has
                        // the same FROM and WHERE text as the count.
                        command.CommandText = queryTake;

                        await using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                        {
                            do
                            {
                                while (reader.Read())
                                {
                                    Dictionary<string, object> row = new Dictionary<string, object>();
                                    for (int i = 0; i < reader.FieldCount; i++)
                                    {
                                        var optionsColumn =
                                            i < selectColumns.Count ? selectColumns[i] : null;
                                        if (optionsColumn != null)
                                        {
                                            // String values from persistence parameters are parsed
                                            // as JSON into objects, so "\"abc\"" comes back as
                                            // abc.
                                            if (reader[i] is string)
                                            {
                                                row.Add(optionsColumn,
                                                    DynamicParameter.ParseJson((string)reader[i]));
                                            }
                                            else if (reader[i] is byte[] guid)
                                            {
                                                // A 16-byte RAW, such as the process Id, is turned
                                                // back into a Guid. Byte arrays of any other length
                                                // are returned unchanged.
                                                if (guid.Length == 16)
                                                {
                                                    row.Add(optionsColumn, new Guid(guid));
                                                }
                                                else
                                                {
                                                    row.Add(optionsColumn, reader[i]);
                                                }
                                            }
                                            else
                                            {
                                                row.Add(optionsColumn, reader[i]);
                                            }
                                        }
                                    }

                                    items.Add(row);
                                }
                            } while (reader.NextResult());
                        }
                    }
                }
            }

            return new GetInstancesResults(items, count);
        }

        /// <summary>
        /// Maps a filter term to its MongoDB comparison operator. "like" and "not like" pass the
        /// Oracle whitelist but throw here.
        /// </summary>
        private static string GetMongoDBOperator(string term)
        {
            switch (term)
            {
                case "=": return "$eq";
                case ">": return "$gt";
                case ">=": return "$gte";
                case "<": return "$lt";
                case "<=": return "$lte";
                case "!=": return "$ne";
                case "<>": return "$ne";
                default: throw new InvalidOperationException("Unknown filter term: " + term);
            }
        }

        /// <summary>
        /// Numeric values (int, long, float, decimal, double) use the NumericValue field; every
        /// other value, including null, uses Value.
        /// </summary>
        private static string GetMongoDBParameterName(object value)
        {
            if (value is int || value is long || value is float || value is decimal || value is double)
            {
                return "NumericValue";
            }

            return "Value";
        }

        /// <summary>
        /// Builds a range document such as { $gte: from, $lte: to }, with one side left out when
        /// that bound is missing. It returns null when both bounds are missing, so callers must
        /// skip the condition in that case.
        /// </summary>
        private static BsonDocument GetMongoBetweenCondition(DateTime? from, DateTime? to)
        {
            if (from.HasValue && to.HasValue)
            {
                var betweenCondition = new BsonDocument();
                betweenCondition.Add(GetMongoDBOperator(">="), new BsonDateTime(from.Value));
                betweenCondition.Add(GetMongoDBOperator("<="), new BsonDateTime(to.Value));
                return betweenCondition;
            }
            else if (from.HasValue)
            {
                var betweenCondition = new BsonDocument();
                betweenCondition.Add(GetMongoDBOperator(">="), new BsonDateTime(from.Value));
                return betweenCondition;
            }
            else if (to.HasValue)
            {
                var betweenCondition = new BsonDocument();
                betweenCondition.Add(GetMongoDBOperator("<="), new BsonDateTime(to.Value));
                return betweenCondition;
            }

            return null;
        }

        /// <summary>
        /// Returns null for an unknown process id. Otherwise it loads the instance with its
        /// parameters, both the runtime and server histories, the status and the subprocess tree,
        /// and combines them into one WorkflowProcessInstance.
        /// </summary>
        public static async Task<object> GetInstanceInfoAsync(WorkflowRuntime wfruntime, Guid processId)
        {
            if (!await wfruntime.IsProcessExistsAsync(processId))
            {
                return null;
            }

            ProcessInstance pi = await wfruntime.GetProcessInstanceAndFillProcessParametersAsync(processId);
            var transitions = await wfruntime.GetProcessHistoryAsync(processId);
            var history = await GetServerProcessHistoryAsync(wfruntime, processId);
            var status = await wfruntime.GetProcessStatusAsync(processId);
            // The subprocess tree is built from the loaded instance, so the instance must be
            // fetched first.
            var subProcesses = await wfruntime.GetProcessInstancesTreeAsync(pi).ConfigureAwait(false);

            return WorkflowProcessInstance.Create(pi, transitions, history, status, subProcesses);
        }
    }
}
