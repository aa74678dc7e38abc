/*
 * Builds and runs a filtered, sorted and paged PostgreSQL query over workflow process instances,
 * returning the matching rows and the total match count. Option fields are turned into SQL
 * fragments collected in three places: the scheme-code list goes straight into sqlWheres, other
 * conditions go into wheres, and persisted-parameter columns add LEFT JOINs to joins. All values
 * travel as named Npgsql parameters. The fragments are then joined into one FROM/WHERE body. A
 * COUNT query runs on that body first, and the row query runs on the same command only when the
 * count is non-zero.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using Npgsql;
using RenvoVio.Workflow.Core.Entities;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.PostgreSQL;

namespace RenvoVio.WorkflowServer;

public static partial class DatabaseOperations
{
    /// <summary>
    /// Some invalid inputs end early with an empty result: an unknown FormData, a term outside the
    /// allowed list, or a non-byte Status. Condition order matters only for parameter names, which
    /// must stay unique across all fragments.
    /// </summary>
    private static async Task<GetInstancesResults> GetInstancesAsync(PostgreSQLProvider provider, DatabaseOperationsInstanceOptions options, WorkflowRuntime workflowRuntime)
    {
        var wheres = new List<string>();
        var joins = new List<string>();
        var parameters = new List<NpgsqlParameter>();
        var sqlWheres = new StringBuilder();

        if (options.ProcessId.HasValue)
        {
            wheres.Add($"{provider.WorkflowProcessInstance.ObjectName}.\"Id\" = @processId");
            parameters.Add(new NpgsqlParameter("processId", NpgsqlTypes.NpgsqlDbType.Uuid)
                {Value = options.ProcessId.Value});
        }

        // Each scheme gets its own numbered parameter. For Schemes ["A","B"] the clause becomes
        // (…"SchemeCode" in (@code0,@code1)).
        if (options.Schemes != null && options.Schemes.Count > 0)
        {
            var schemes = options.Schemes.ToArray();
            var paramNames = new string[schemes.Length];
            for (var i = 0; i < schemes.Length; i++)
            {
                paramNames[i] = $"code{i}";
                parameters.Add(new NpgsqlParameter(paramNames[i], NpgsqlTypes.NpgsqlDbType.Varchar)
                    {Value = schemes[i]});
            }

            var ssid = string.Join(",", paramNames.Select(p => "@" + p).ToArray());

            var sql = $"({provider.WorkflowProcessScheme.ObjectName}.\"SchemeCode\" in ({ssid}))";
            sqlWheres.Append(sql);
        }

        // FormData is looked at only when an identity is given; without IdentityId every instance
        // is eligible.
        if (!string.IsNullOrEmpty(options.IdentityId))
        {
            switch (options.FormData)
            {
                case "all":
                    break;
                case "my":
                    // "my" appends an extra entry to the caller's Filter list, so the generic
                    // filter loop below handles the creator match.
                    options.Filter.Add(new Dictionary<string, object> {["column"] = "creatorIdentity", ["value"] = options.IdentityId});
                    break;
                case "inbox":
                    // "inbox" uses an INNER JOIN, which keeps only instances with an inbox row for
                    // this identity.
                    joins.Add($"INNER JOIN {provider.WorkflowInbox.ObjectName} ON {provider.WorkflowInbox.ObjectName}.\"ProcessId\" = {provider.WorkflowProcessInstance.ObjectName}.\"Id\" AND {provider.WorkflowInbox.ObjectName}.\"IdentityId\" = @identityId");
                    parameters.Add(new NpgsqlParameter("identityId", NpgsqlTypes.NpgsqlDbType.Varchar)
                        {Value = options.IdentityId});
                    break;
                case "outbox":
                    wheres.Add($"EXISTS (SELECT * FROM {provider.WorkflowProcessTransitionHistory.ObjectName} WHERE {provider.WorkflowProcessInstance.ObjectName}.\"Id\" = {provider.WorkflowProcessTransitionHistory.ObjectName}.\"ProcessId\" AND {provider.WorkflowProcessTransitionHistory.ObjectName}.\"ExecutorIdentityId\" = @executorId)" );
                    parameters.Add(new NpgsqlParameter("executorId", NpgsqlTypes.NpgsqlDbType.Varchar)
                        {Value = options.IdentityId});
                    break;
                // Any other FormData value returns a null item list with count 0, not
                // GetInstancesResults.Empty().
                default:
                    return new GetInstancesResults(null, 0);
            }
        }

        // Counts only filter items that have a column name. It makes parameter names and join
        // aliases unique per item, so two filters on the same column do not clash.
        var sqlParameterIndex = 0;
        foreach (var filterItem in options.Filter)
        {

            var columnName = filterItem.ContainsKey("column") ? filterItem["column"]?.ToString() : null;
            if (!string.IsNullOrEmpty(columnName))
            {
                var term = filterItem.ContainsKey("term") ? filterItem["term"]?.ToString() : null;
                if (string.IsNullOrEmpty(term))
                {
                    term = "=";
                }

                // Only comparison operators from this list may be spliced into the SQL. The check
                // uses a trimmed, lower-cased copy, and the term is inserted as given.
                if (!new[] {"=", "<>", "!=", ">", "<", ">=", "<=", "like", "ilike", "not like", "not ilike"}.Contains(term.Trim().ToLowerInvariant()))
                {
                    return GetInstancesResults.Empty();
                }

                var value = filterItem.ContainsKey("value") ? filterItem["value"] : null; 
                
                // System columns are compared directly with a parameter typed by the value:
                // Varchar for strings, Integer for anything else.
                if (DatabaseOperationsInstanceOptions.SystemColumns.Contains(columnName))
                {
                    var paramName = $"{columnName}_PF{sqlParameterIndex}";
                    wheres.Add($"{GetInstancesPostrgesTableAlias(provider, columnName, sqlParameterIndex)}.\"{GetInstancesColumn(columnName)}\" {term} @{paramName}");
                    parameters.Add(new NpgsqlParameter(paramName, value is string ? NpgsqlTypes.NpgsqlDbType.Varchar : NpgsqlTypes.NpgsqlDbType.Integer)
                        {Value = value});
                }
                else
                {
                    // A persisted-parameter column that is also selected is joined once, later,
                    // under index 0. Otherwise this filter gets its own join, aliased with the
                    // current index.
                    if (!options.Columns.Contains(columnName))
                    {

                        joins.Add(
                            $"LEFT JOIN {provider.WorkflowProcessInstancePersistence.ObjectName} {GetInstancesPostrgesTableAlias(provider, columnName, sqlParameterIndex)} ON {GetInstancesPostrgesTableAlias(provider, columnName, sqlParameterIndex)}.\"ProcessId\" = {provider.WorkflowProcessInstance.ObjectName}.\"Id\" AND {GetInstancesPostrgesTableAlias(provider, columnName, sqlParameterIndex)}.\"ParameterName\" = '{columnName.Replace("'", "''")}'");
                    }
                    
                    // Picks which join alias the condition reads from. The parameter name still
                    // uses sqlParameterIndex, so it stays unique.
                    var tableIndex = options.Columns.Contains(columnName) ? 0 : sqlParameterIndex;
                    if (value is string)
                    {
                        wheres.Add($"{GetInstancesPostrgesTableAlias(provider, columnName, tableIndex)}.\"{EscapeInstancesIdentifier(GetInstancesColumn(columnName))}\" {term} @{GetInstancesPostrgesTableAlias(provider, columnName, sqlParameterIndex)}");
                        // String values are wrapped in double quotes before comparing, so "abc" is
                        // matched against the text "abc" including its quote characters.
                        parameters.Add(new NpgsqlParameter(GetInstancesPostrgesTableAlias(provider, columnName, sqlParameterIndex), NpgsqlTypes.NpgsqlDbType.Varchar)
                            {Value = $"\"{value}\""});
                    }
                    else if (value is int || value is long)
                    {
                        // Integer and long values compare against the stored value cast to bigint.
                        wheres.Add($"{GetInstancesPostrgesTableAlias(provider, columnName, tableIndex)}.\"{EscapeInstancesIdentifier(GetInstancesColumn(columnName))}\"::bigint {term} @{GetInstancesPostrgesTableAlias(provider, columnName, sqlParameterIndex)}");
                        parameters.Add(new NpgsqlParameter(GetInstancesPostrgesTableAlias(provider, columnName, sqlParameterIndex), NpgsqlTypes.NpgsqlDbType.Bigint)
                            {Value = value});
                    }
                    else if (value == null)
                    {
                        // A null value becomes an IS NULL test only for the exact term "="; every
                        // other allowed term yields IS NOT NULL. No parameter is added in this
                        // case.
                        if (term == "=")
                        {
                            wheres.Add(GetInstancesPostrgesTableAlias(provider, columnName, tableIndex) + ".\"" + EscapeInstancesIdentifier(GetInstancesColumn(columnName)) + "\" is null");
                        }
                        else
                        {
                            wheres.Add(GetInstancesPostrgesTableAlias(provider, columnName, tableIndex) + ".\"" + EscapeInstancesIdentifier(GetInstancesColumn(columnName)) + "\" is not null");
                        }
                    }
                    else 
                    {
                        // Values of any other CLR type, such as decimal or bool, abort the whole
                        // query with an exception.
                        throw new Exception("The " + value.GetType().Name + " type is unsupported!");
                    }
                
                }

                
                // Increments only for items that had a column name. Items without one are skipped
                // and do not consume an index.
                sqlParameterIndex++;
            }
        }

        // Status must parse as a byte: "3" filters on status 3, while "abc" or "300" give an empty
        // result. A null or blank Status adds no filter.
        if (byte.TryParse(options.Status, out var status))
        {
            wheres.Add($"{provider.WorkflowProcessInstanceStatus.ObjectName}.\"Status\" = @instanceStatus");
            parameters.Add(new NpgsqlParameter("instanceStatus", status));
        }
        else if (!string.IsNullOrWhiteSpace(options.Status))
        {
            //if we pass invalid status - we get empty result
            return GetInstancesResults.Empty();
        }

        // Each date bound is converted through ConvertUtcDateTime before binding. From-bounds are
        // inclusive lower limits and To-bounds are inclusive upper limits.
        if (options.FromCreationDate.HasValue)
        {
            var param = ConvertUtcDateTime(workflowRuntime, options.FromCreationDate.Value);
            wheres.Add(provider.WorkflowProcessInstance.ObjectName + ".\"CreationDate\" >= @fromCreateOn");
            parameters.Add(new NpgsqlParameter("fromCreateOn", param));
        }

        if (options.ToCreationDate.HasValue)
        {
            var param = ConvertUtcDateTime(workflowRuntime, options.ToCreationDate.Value);
            wheres.Add(provider.WorkflowProcessInstance.ObjectName + ".\"CreationDate\" <= @toCreateOn");
            parameters.Add(new NpgsqlParameter("toCreateOn", param));
        }
        
        if (options.FromLastTransitionDate.HasValue)
        {
            var param = ConvertUtcDateTime(workflowRuntime, options.FromLastTransitionDate.Value);
            wheres.Add(provider.WorkflowProcessInstance.ObjectName + ".\"LastTransitionDate\" >= @fromModifiedOn");
            parameters.Add(new NpgsqlParameter("fromModifiedOn", param));
        }

        if (options.ToLastTransitionDate.HasValue)
        {
            var param = ConvertUtcDateTime(workflowRuntime, options.ToLastTransitionDate.Value);
            wheres.Add(provider.WorkflowProcessInstance.ObjectName + ".\"LastTransitionDate\" <= @toModifiedOn");
            parameters.Add(new NpgsqlParameter("toModifiedOn", param));
        }
        
        if (!string.IsNullOrWhiteSpace(options.TenantId))
        {
            wheres.Add($"{provider.WorkflowProcessInstance.ObjectName}.\"TenantId\" = @tenantId");
            parameters.Add(new NpgsqlParameter("tenantId", options.TenantId));
        }

        if (!string.IsNullOrEmpty(options.SchemeCode))
        {
            wheres.Add($"{provider.WorkflowProcessScheme.ObjectName}.\"SchemeCode\" = @schemeCode");
            parameters.Add(new NpgsqlParameter("schemeCode", options.SchemeCode));
        }
        
        if (!string.IsNullOrEmpty(options.ActivityName))
        {
            wheres.Add($"{provider.WorkflowProcessInstance.ObjectName}.\"ActivityName\" = @activityName");
            parameters.Add(new NpgsqlParameter("activityName", options.ActivityName));
        }
        
        if (!string.IsNullOrEmpty(options.StateName))
        {
            wheres.Add($"{provider.WorkflowProcessInstance.ObjectName}.\"StateName\" = @stateName");
            parameters.Add(new NpgsqlParameter("stateName", options.StateName));
        }

        // The search parameter wraps the text in % wildcards so ilike matches it anywhere in a
        // column.
        if (!string.IsNullOrWhiteSpace(options.Search))
        {
            parameters.Add(new NpgsqlParameter("search", "%" + options.Search + "%"));
        }
        
        var searchWhere = new List<string>();
        
        // Every requested column that is not a system column is joined under alias index 0. The
        // SELECT list, the sort and the filters on selected columns rely on that index.
        foreach (var columnName in options.Columns)
        {
            if (!DatabaseOperationsInstanceOptions.SystemColumns.Contains(columnName))
            {
                joins.Add(
                    $"LEFT JOIN {provider.WorkflowProcessInstancePersistence.ObjectName} {GetInstancesPostrgesTableAlias(provider, columnName, 0)} ON {GetInstancesPostrgesTableAlias(provider, columnName, 0)}.\"ProcessId\" = {provider.WorkflowProcessInstance.ObjectName}.\"Id\" AND {GetInstancesPostrgesTableAlias(provider, columnName, 0)}.\"ParameterName\" = '{columnName.Replace("'", "''")}'");
            }

            // When Search is set, each selected column is cast to text and matched
            // case-insensitively. These tests are OR-ed, so one hit in any column is enough.
            if (!string.IsNullOrWhiteSpace(options.Search))
            {
                searchWhere.Add(GetInstancesPostrgesTableAlias(provider, columnName, 0) + ".\"" + EscapeInstancesIdentifier(GetInstancesColumn(columnName)) + "\"::text ilike @search");
            }
        }

        // The three condition groups are combined with AND: the scheme list first, then the AND-ed
        // wheres, then the OR-ed search group in parentheses.
        if (wheres.Count > 0)
        {
            if (sqlWheres.Length>0)
                sqlWheres.Append(" AND ");
            sqlWheres.AppendFormat("({0})", string.Join(" AND ", wheres));
        }
        if (searchWhere.Count > 0)
        {
            if (sqlWheres.Length>0)
                sqlWheres.Append(" AND ");
            sqlWheres.AppendFormat("({0})", string.Join(" OR ", searchWhere));
        }

        // Without Sort, rows are ordered by instance Id, which keeps LIMIT/OFFSET pages stable.
        var querySort = " ORDER BY " + provider.WorkflowProcessInstance.ObjectName + ".\"Id\"";
        if (!string.IsNullOrWhiteSpace(options.Sort))
        {
            var parts = options.Sort.Split(' ');
            var sortField = parts[0];
            // Sort is "field [asc|desc]". Its first letter is upper-cased, so "name desc" sorts on
            // "Name" descending. Any direction word other than asc or desc is dropped.
            sortField = sortField.First().ToString().ToUpper() + sortField.Substring(1);
            var sortOrder = string.Empty;
            if (parts.Length > 1 && (parts[1].Equals("asc", StringComparison.OrdinalIgnoreCase) || parts[1].Equals("desc", StringComparison.OrdinalIgnoreCase)))
            {
                sortOrder = parts[1];
            }


            querySort = $" ORDER BY {GetInstancesPostrgesTableAlias(provider, sortField, 0)}.\"{EscapeInstancesIdentifier(GetInstancesColumn(sortField))}\" {sortOrder}";
        }


        var items = new List<Dictionary<string, object>>();
        long count = 0;

        // The status and scheme tables are always joined, because the Status, SchemeCode and
        // scheme-list conditions refer to them.
        joins.Add(
            $"LEFT JOIN {provider.WorkflowProcessInstanceStatus.ObjectName} ON {provider.WorkflowProcessInstanceStatus.ObjectName}.\"Id\" = {provider.WorkflowProcessInstance.ObjectName}.\"Id\"");
        joins.Add(
            $"LEFT JOIN {provider.WorkflowProcessScheme.ObjectName} ON {provider.WorkflowProcessScheme.ObjectName}.\"Id\" = {provider.WorkflowProcessInstance.ObjectName}.\"SchemeId\"");

        // Holds the shared FROM body, meaning the instance table plus every join and the WHERE
        // clause, for both the count and the row queries.
        var query = new StringBuilder(provider.WorkflowProcessInstance.ObjectName + " ");
        query.Append(string.Join(" ", joins));

        if (sqlWheres.Length>0)
        {
            query.Append(" WHERE ");
            query.Append(sqlWheres);
        }
        
        await using (var connection = provider.OpenConnection())
        {
            // The connection is opened here only if OpenConnection returned it in a non-open
            // state.
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync();
            }

            await using (var cmd = new NpgsqlCommand($"SELECT COUNT({provider.WorkflowProcessInstance.ObjectName}.\"Id\") FROM {query}",
                               connection))
            {
                // Fresh copies of each parameter, built from name, DbType and value, are attached
                // instead of the list's own objects.
                cmd.Parameters.AddRange(parameters.Select(c =>
                    new NpgsqlParameter(c.ParameterName, c.DbType) { Value = c.Value }).ToArray());
                
                // A count of zero skips the row query and returns an empty item list with count 0.
                count = (long) await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                if (count > 0)
                {

                    // Column aliases use the requested names, so each result dictionary is keyed
                    // exactly as the caller listed the columns.
                    var selectColumns = string.Join(", ", options.Columns.Select(c => $"{GetInstancesPostrgesTableAlias(provider, c, 0)}.\"{EscapeInstancesIdentifier(GetInstancesColumn(c))}\" as \"{EscapeInstancesIdentifier(c)}\""));
                    var sql = $"SELECT {selectColumns} FROM {query} {querySort}";
                    // A Take below 1 means no paging, and every matching row is returned.
                    if (options.Take >= 1)
                        sql += $" LIMIT {options.Take} OFFSET {options.Skip}";

                    // The same command and its parameters are reused for the row query; only the
                    // SQL text changes.
                    cmd.CommandText = sql;
                    await using (var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        // Rows from every result set the reader yields are collected into one
                        // list.
                        do
                        {
                            while (reader.Read())
                            {
                                var item = new Dictionary<string, object>();
                                for (var i = 0; i < reader.FieldCount; i++)
                                {
                                    // String cell values are passed through
                                    // DynamicParameter.ParseJson. Other values are stored as read.
                                    if (reader[i] is string)
                                        item.Add(reader.GetName(i), DynamicParameter.ParseJson((string)reader[i]));
                                    else
                                        item.Add(reader.GetName(i), reader[i]);
                                }

                                items.Add(item);
                            }
                        } while (reader.NextResult());
                    }
                }
            }
        }

        return new GetInstancesResults(items, count);
    }

    /// <summary>
    /// Doubles embedded double quotes so a name can sit inside a quoted identifier: a"b becomes
    /// a""b. A null name stays null.
    /// </summary>
    private static string EscapeInstancesIdentifier(string name)
    {
        return name?.Replace("\"", "\"\"");
    }
}
