/*
 * Builds and runs a filtered, sorted and optionally paged SQL Server query over workflow process
 * instances, and returns the matching rows as dictionaries together with the total match count.
 * GetInstancesAsync turns each option into WHERE fragments, JOIN clauses and SqlParameters
 * collected in parallel lists, then assembles one shared FROM-and-WHERE tail. That tail is used
 * first for a COUNT query and, only when something matched, for the row query on the same command.
 * ConvertUtcDateTime adjusts date filters to the runtime's time mode before they become
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace RenvoVio.WorkflowServer
{
    public static partial class DatabaseOperations
    {
        /// <summary>
        /// Comparison operators a filter may use; any other term, compared case-insensitively after
        /// trimming, is replaced by "=", so only these words reach the SQL text.
        /// </summary>
        private static readonly string[] MsSqlFilterTerms = { "=", "<>", "!=", ">", ">=", "<", "<=", "like", "not like" };

        /// <summary>
        /// Sets of where conditions, joins and parameters are filled in step by step and combined
        /// at the end, so every placeholder added to a condition must have a matching parameter
        /// added to the same list. Unknown FormData and unparseable Status stop early with an empty
        /// result.
        /// </summary>
        private static async Task<GetInstancesResults> GetInstancesAsync(RenvoVio.Workflow.DbPersistence.MSSQLProvider provider, DatabaseOperationsInstanceOptions options, Workflow.Core.Runtime.WorkflowRuntime workflowRuntime)
                {
                    var whereConditions = new List<string>();
                    var joinConditions = new List<string>();
                    var parameters = new List<Microsoft.Data.SqlClient.SqlParameter>();
                    var queryCondition = new System.Text.StringBuilder();

                    if (options.ProcessId.HasValue)
                    {
                        whereConditions.Add(string.Format("{0}.[Id] = @processId", provider.WorkflowProcessInstance.ObjectName));
                        parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("processId", System.Data.SqlDbType.UniqueIdentifier) { Value = options.ProcessId.Value });
                    }

                    // Schemes becomes an IN list with one numbered parameter per code. For example
                    // ["A","B"] yields "SchemeCode in (@code0,@code1)". This group is written into
                    // queryCondition first, ahead of all other conditions.
                    if (options.Schemes is { Count: > 0 })
                    {
                        var arrPar = options.Schemes.ToArray();
                        var arrParIndexes = new string[arrPar.Length];

                        for (var i = 0; i < arrPar.Length; i++)
                        {
                            arrParIndexes[i] = $"code{i}";
                            parameters.Add(new Microsoft.Data.SqlClient.SqlParameter(arrParIndexes[i], System.Data.SqlDbType.NVarChar) { Value = arrPar[i] });
                        }

                        var arrParStr = string.Join(",", arrParIndexes.Select(p => "@" + p).ToArray());

                        var ss = $"({provider.WorkflowProcessScheme.ObjectName}.[SchemeCode] in ({arrParStr}))";

                        queryCondition.Append(ss);
                    }

                    // FormData only matters when an identity is given; "all" adds nothing and any
                    // unrecognized value returns no items and a count of 0.
                    if (!string.IsNullOrEmpty(options.IdentityId))
                    {
                        switch (options.FormData)
                        {
                            case "all":
                                break;
                            case "my":
                                // "my" becomes an ordinary filter entry so the filter loop below
                                // handles it; this adds to the caller's options.Filter list.
                                options.Filter.Add(new Dictionary<string, object>()
                                {
                                    {"column", "creatorIdentity" },
                                    {"value", options.IdentityId },
                                });
                                break;
                            case "inbox":
                                // The inner join keeps only processes that have an inbox row for
                                // this identity.
                                joinConditions.Add(string.Format("INNER JOIN {0} ON {0}.[ProcessId] = {1}.[Id] AND {0}.[IdentityId] = @identityId",
                                    provider.WorkflowInbox.DbTableName,
                                    provider.WorkflowProcessInstance.ObjectName));

                                parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("identityId", options.IdentityId));
                                break;
                            case "outbox":
                                // EXISTS keeps processes where this identity executed at least one
                                // transition, without joining the history rows into the result.
                                whereConditions.Add(string.Format("EXISTS (SELECT * FROM {0} WHERE {1}.[ID] = {0}.[ProcessId] AND {0}.[ExecutorIdentityId] = @executorId)",
                                    provider.WorkflowProcessTransitionHistory.DbTableName,
                                    provider.WorkflowProcessInstance.ObjectName));
                                parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("executorId", options.IdentityId));
                                break;
                            default:
                                return new GetInstancesResults(null, 0);
                        }
                    }

                    // paramId numbers each filter that has a column, keeping its parameter names
                    // and join aliases distinct; it is not advanced for entries skipped for
                    // lacking a column.
                    var paramId = 0;
                    foreach (var filterDict in options.Filter)
                    {
                        var filterColumn = filterDict.ContainsKey("column") ? filterDict["column"]?.ToString() : null;
                        if (string.IsNullOrEmpty(filterColumn)) continue;
                        var filterTerm = filterDict.ContainsKey("term") ? filterDict["term"]?.ToString() : null;
                        if (string.IsNullOrEmpty(filterTerm)) filterTerm = "=";
                        // A term outside MsSqlFilterTerms silently falls back to "=" rather than
                        // failing.
                        if (!MsSqlFilterTerms.Contains(filterTerm.Trim(), StringComparer.OrdinalIgnoreCase)) filterTerm = "=";
                        var filterValue = filterDict.ContainsKey("value") ? filterDict["value"] : null;

                        // System columns are compared directly; a string value is sent as NVarChar
                        // and any other value as UniqueIdentifier. For column "StateName" at
                        // paramId 2 the parameter is "StateName_PF2".
                        if (DatabaseOperationsInstanceOptions.SystemColumns.Contains(filterColumn))
                        {
                            var par = filterColumn + "_PF" + paramId;

                            whereConditions.Add($"{GetInstancesMsSQLTableAlias(provider, filterColumn, paramId)}.[{GetInstancesColumn(filterColumn)}] {filterTerm} @{par}");
                            parameters.Add(new Microsoft.Data.SqlClient.SqlParameter(par, filterValue is string ? System.Data.SqlDbType.NVarChar : System.Data.SqlDbType.UniqueIdentifier) { Value = filterValue });
                        }
                        else
                        {
                            //persistence column
                            if (!options.Columns.Contains(filterColumn))
                            {
                                // A persistence column not also requested in Columns gets its own
                                // LEFT JOIN on the persistence table, keyed by the parameter name,
                                // so it can be filtered without being selected.
                                var filterNamePar = $"filterName{paramId}";
                                joinConditions.Add(string.Format("LEFT JOIN {0} {2} ON {2}.[ProcessId] = {1}.[Id] AND {2}.[ParameterName] = @{3}",
                                    provider.WorkflowProcessInstancePersistence.ObjectName,
                                    provider.WorkflowProcessInstance.ObjectName,
                                    GetInstancesMsSQLTableAlias(provider, filterColumn, paramId), filterNamePar));
                                parameters.Add(new Microsoft.Data.SqlClient.SqlParameter(filterNamePar, System.Data.SqlDbType.NVarChar) { Value = filterColumn });
                            }

                            // When the column is in Columns, the condition uses the alias from the
                            // two-argument call, which matches the join built in the columns loop
                            // below; otherwise paramId points at the join added just above.
                            var tableId = options.Columns.Contains(filterColumn) ? 0 : paramId;
                            if (filterValue is string)
                            {
                                // Persistence values are compared as text, and the string is
                                // wrapped in double quotes, so a filter "abc" is matched against
                                // stored text "\"abc\"", the same stored form the reader later
                                // passes to ParseJson.
                                whereConditions.Add($"CAST({GetInstancesMsSQLTableAlias(provider, filterColumn, tableId)}.[{GetInstancesColumn(filterColumn)}] as nvarchar(max)) {filterTerm} @{GetInstancesMsSQLTableAlias(provider, filterColumn, paramId)}");
                                parameters.Add(new Microsoft.Data.SqlClient.SqlParameter(GetInstancesMsSQLTableAlias(provider, filterColumn, paramId) ?? "", System.Data.SqlDbType.NVarChar) { Value = $"\"{filterValue}\"" });
                            }
                            else if (filterValue is int || filterValue is long)
                            {
                                // Integer filters convert the stored value with TRY_CONVERT, so
                                // values that are not numeric become NULL and drop out of the
                                // comparison.
                                whereConditions.Add($"TRY_CONVERT(INT, {GetInstancesMsSQLTableAlias(provider, filterColumn, tableId)}.[{GetInstancesColumn(filterColumn)}]) {filterTerm} @{GetInstancesMsSQLTableAlias(provider, filterColumn, paramId)}");
                                parameters.Add(new Microsoft.Data.SqlClient.SqlParameter(GetInstancesMsSQLTableAlias(provider, filterColumn, paramId) ?? "", System.Data.SqlDbType.Int) { Value = filterValue });
                            }
                            else if (filterValue == null)
                            {
                                // A null value turns into an IS NULL test when the term is "=";
                                // every other term, even "<" or "like", becomes IS NOT NULL.
                                if (filterTerm == "=")
                                {
                                    whereConditions.Add(GetInstancesMsSQLTableAlias(provider, filterColumn, tableId) + ".[" + GetInstancesColumn(filterColumn) + "] is null");
                                }
                                else
                                {
                                    whereConditions.Add(GetInstancesMsSQLTableAlias(provider, filterColumn, tableId) + ".[" + GetInstancesColumn(filterColumn) + "] is not null");
                                }
                            }
                            else
                            {
                                // Any value type other than string, int, long or null aborts the
                                // whole query with an exception.
                                throw new Exception("The " + filterValue.GetType().Name + " type is unsupported!");
                            }
                        }

                        paramId++;
                    }

                    // Status must parse as a byte, such as "2". A non-blank value that does not
                    // parse, such as "open", returns an empty result instead of ignoring the
                    // filter.
                    if (byte.TryParse(options.Status, out var status))
                    {
                        whereConditions.Add(string.Format("{0}.[Status] = @instanceStatus", provider.WorkflowProcessInstanceStatus.ObjectName));
                        parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("instanceStatus", status));
                    }
                    else if (!string.IsNullOrWhiteSpace(options.Status))
                    {
                        return GetInstancesResults.Empty();
                    }

                    if (options.FromCreationDate != null)
                    {
                        // Each of the four date bounds is inclusive and passes through
                        // ConvertUtcDateTime, so the stored dates are compared in the runtime's
                        // chosen time mode.
                        var fromCreationDateValue = ConvertUtcDateTime(workflowRuntime, options.FromCreationDate.Value);
                        whereConditions.Add(provider.WorkflowProcessInstance.ObjectName + ".[CreationDate] >= @fromCreateOn");
                        parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("fromCreateOn", fromCreationDateValue));
                    }

                    if (options.ToCreationDate != null)
                    {
                        var toCreationDateValue = ConvertUtcDateTime(workflowRuntime, options.ToCreationDate.Value);
                        whereConditions.Add(provider.WorkflowProcessInstance.ObjectName + ".[CreationDate] <= @toCreateOn");
                        parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("toCreateOn", toCreationDateValue));
                    }

                    if (options.FromLastTransitionDate != null)
                    {
                        var fromLastTransitionDateValue = ConvertUtcDateTime(workflowRuntime, options.FromLastTransitionDate.Value);
                        whereConditions.Add(provider.WorkflowProcessInstance.ObjectName + ".[LastTransitionDate] >= @fromModifiedOn");
                        parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("fromModifiedOn", fromLastTransitionDateValue));
                    }

                    if (options.ToLastTransitionDate != null)
                    {
                        var toLastTransitionDateValue = ConvertUtcDateTime(workflowRuntime, options.ToLastTransitionDate.Value);
                        whereConditions.Add(provider.WorkflowProcessInstance.ObjectName + ".[LastTransitionDate] <= @toModifiedOn");
                        parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("toModifiedOn", toLastTransitionDateValue));
                    }

                    if (!string.IsNullOrEmpty(options.TenantId))
                    {
                        whereConditions.Add(string.Format("{0}.[TenantId] = @tenantId", provider.WorkflowProcessInstance.ObjectName));
                        parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("tenantId", options.TenantId));
                    }

                    if (!string.IsNullOrEmpty(options.SchemeCode))
                    {
                        whereConditions.Add(string.Format("{0}.[SchemeCode] = @schemeCode", provider.WorkflowProcessScheme.ObjectName));
                        parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("schemeCode", options.SchemeCode));
                    }

                    if (!string.IsNullOrEmpty(options.ActivityName))
                    {
                        whereConditions.Add(string.Format("{0}.[ActivityName] = @activityName", provider.WorkflowProcessInstance.ObjectName));
                        parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("activityName", options.ActivityName));
                    }

                    if (!string.IsNullOrEmpty(options.StateName))
                    {
                        whereConditions.Add(string.Format("{0}.[StateName] = @stateName", provider.WorkflowProcessInstance.ObjectName));
                        parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("stateName", options.StateName));
                    }

                    if (!string.IsNullOrEmpty(options.Search))
                    {
                        // The search text is wrapped in % for a contains match; the matching LIKE
                        // conditions are built per column in the loop below.
                        parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("search", "%" + options.Search + "%"));
                    }

                    var searchConditions = new List<string>();
                    var columnId = 0;
                    // Every requested Columns entry that is not a system column gets a LEFT JOIN
                    // on the persistence table by name, so the select list can read it. When
                    // Search is set, each column also adds a LIKE test on its first 1024
                    // characters.
                    foreach (var parameter in options.Columns)
                    {
                        if (!DatabaseOperationsInstanceOptions.SystemColumns.Contains(parameter))
                        {
                            var columnNamePar = $"columnName{columnId}";
                            joinConditions.Add(string.Format("LEFT JOIN {0} {2} ON {2}.[ProcessId] = {1}.[Id] AND {2}.[ParameterName] = @{3}",
                                provider.WorkflowProcessInstancePersistence.ObjectName,
                                provider.WorkflowProcessInstance.ObjectName,
                                GetInstancesMsSQLTableAlias(provider, parameter),
                                columnNamePar
                            ));
                            parameters.Add(new Microsoft.Data.SqlClient.SqlParameter(columnNamePar, System.Data.SqlDbType.NVarChar) { Value = parameter });
                        }

                        if (!string.IsNullOrEmpty(options.Search))
                        {
                            searchConditions.Add($"CAST({GetInstancesMsSQLTableAlias(provider, parameter)}.[{GetInstancesColumn(parameter)}] as nvarchar(1024)) like @search");
                        }

                        columnId++;
                    }

                    // The final condition is scheme list AND (all where conditions ANDed) AND
                    // (search conditions ORed), so a row matches the search if any one column
                    // contains the text.
                    if (whereConditions.Count > 0)
                    {
                        if (queryCondition.Length > 0)
                            queryCondition.Append(" AND ");

                        queryCondition.AppendFormat("({0})", string.Join(" AND ", whereConditions));
                    }

                    if (searchConditions.Count > 0)
                    {
                        if (queryCondition.Length > 0)
                            queryCondition.Append(" AND ");

                        queryCondition.AppendFormat("({0})", string.Join(" OR ", searchConditions));
                    }

                    // An ORDER BY is always present, defaulting to instance Id, because
                    // ROW_NUMBER() OVER in the paged query requires one.
                    var querySort = " ORDER BY " + provider.WorkflowProcessInstance.ObjectName + ".[Id]";

                    if (!string.IsNullOrWhiteSpace(options.Sort))
                    {
                        // Sort is "column [direction]". The first letter is upper-cased, so
                        // "creationDate desc" sorts by CreationDate descending. A direction other
                        // than asc or desc is dropped, which leaves SQL Server's ascending
                        // default.
                        var sss = options.Sort.Split(' ');
                        var sortColumn = sss[0];
                        sortColumn = sortColumn.First().ToString().ToUpper() + sortColumn.Substring(1);
                        var sortDirection = string.Empty;
                        if (sss.Length > 1 && (sss[1].Equals("asc", StringComparison.OrdinalIgnoreCase) || sss[1].Equals("desc", StringComparison.OrdinalIgnoreCase)))
                            sortDirection = sss[1];

                        querySort = $" ORDER BY {GetInstancesMsSQLTableAlias(provider, sortColumn)}.[{GetInstancesColumn(sortColumn)}] {sortDirection}";
                    }

                    var items = new List<Dictionary<string, object>>();
                    long count = 0;

                    // Status and scheme tables are always joined, last, because the scheme list,
                    // SchemeCode and Status conditions, the columns and the sort may all refer to
                    // them.
                    joinConditions.Add(string.Format("LEFT JOIN {0} ON {0}.[Id] = {1}.[Id]",
                        provider.WorkflowProcessInstanceStatus.ObjectName,
                        provider.WorkflowProcessInstance.ObjectName));
                    joinConditions.Add(string.Format("LEFT JOIN {0} ON {0}.[Id] = {1}.[SchemeId]",
                        provider.WorkflowProcessScheme.ObjectName,
                        provider.WorkflowProcessInstance.ObjectName));

                    // query holds the FROM target, joins and WHERE without the SELECT keyword, so
                    // the count and row queries share exactly the same filtering.
                    var query = new System.Text.StringBuilder(provider.WorkflowProcessInstance.ObjectName + " ");
                    query.Append(string.Join(" ", joinConditions));
                    if (queryCondition.Length > 0)
                    {
                        query.Append(" WHERE ");
                        query.Append(queryCondition);
                    }

                    await using (var connection = provider.OpenConnection())
                    {
                        // The provider may hand back a connection that is already open, so it is
                        // opened only when needed.
                        if (connection.State != ConnectionState.Open)
                            await connection.OpenAsync();

                        await using (var command = new Microsoft.Data.SqlClient.SqlCommand($"SELECT COUNT({provider.WorkflowProcessInstance.ObjectName}.[Id]) FROM {query}", connection))
                        {
                            // Each collected parameter is re-created with its name, DbType and
                            // value before being attached to the command, which keeps the
                            // collected list unchanged.
                            command.Parameters.AddRange(parameters.Select(c => new Microsoft.Data.SqlClient.SqlParameter(c.ParameterName, c.DbType)
                            {
                                Value = c.Value
                            }).ToArray());
                            
                            var result = await command.ExecuteScalarAsync().ConfigureAwait(false);
                            
                            // COUNT returns an int in SQL Server, which is unboxed here and
                            // widened into count.
                            count = (int)result;
                            // When nothing matches, the row query is skipped and items stays
                            // empty.
                            if (count > 0)
                            {
                                // Each requested column is aliased to its own name with any ']'
                                // doubled, so a column "a]b" becomes [a]]b] and its result key is
                                // the requested name.
                                var aliasColumns = string.Join(", ", options.Columns.Select(c => $"{GetInstancesMsSQLTableAlias(provider, c)}.[{GetInstancesColumn(c)}] as [{c.Replace("]", "]]")}]"));

                                if (options.Take >= 1)
                                {
                                    if (string.IsNullOrEmpty(querySort))
                                    {
                                        querySort = string.Format("{0}.[Id]", provider.WorkflowProcessInstance.ObjectName);
                                    }

                                    // Paging numbers rows with ROW_NUMBER in a CTE and keeps
                                    // positions Skip+1 to Skip+Take. Skip 20 and Take 10 return
                                    // rows 21 through 30. The CTE also adds a RowNumber field to
                                    // every item.
                                    command.CommandText = $"WITH instances AS ( SELECT {aliasColumns}, row_number() OVER ({querySort}) as RowNumber FROM {query} ) SELECT instances.* FROM instances WHERE RowNumber BETWEEN {options.Skip + 1} AND {options.Skip + options.Take};";
                                }
                                else
                                {
                                    // With Take below 1 every matching row is returned, in
                                    // querySort order.
                                    command.CommandText = $"SELECT {aliasColumns} FROM {query} {querySort}";
                                }

                                await using (var dbReader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                                {
                                    // All result sets are read in turn with NextResult.
                                    do
                                    {
                                        while (dbReader.Read())
                                        {
                                            var dict = new Dictionary<string, object>();

                                            for (var i = 0; i < dbReader.FieldCount; i++)
                                            {
                                                // String fields are parsed with
                                                // DynamicParameter.ParseJson, and other values are
                                                // stored as read. Dictionary.Add throws if two
                                                // result fields share a name.
                                                if (dbReader[i] is string val)
                                                    dict.Add(dbReader.GetName(i), Workflow.Core.Model.DynamicParameter.ParseJson(val));
                                                else
                                                    dict.Add(dbReader.GetName(i), dbReader[i]);
                                            }

                                            items.Add(dict);
                                        }
                                    } while (dbReader.NextResult());
                                }
                            }
                        }
                    }

                    // count is the total number of matches before paging, so it can exceed
                    // items.Count.
                    return new GetInstancesResults(items, count);
                }
        
        /// <summary>
        /// When the runtime uses UTC, the date is returned unchanged; otherwise it is read as UTC
        /// and converted to the server's local time zone.
        /// </summary>
        private static object ConvertUtcDateTime(Workflow.Core.Runtime.WorkflowRuntime workflowRuntime, DateTime dateTime)
        {
            return workflowRuntime.Settings.UseUtcDateTimeAsRuntimeTime ? dateTime : TimeZoneInfo.ConvertTimeFromUtc(dateTime, TimeZoneInfo.Local);
        }
    }
}
