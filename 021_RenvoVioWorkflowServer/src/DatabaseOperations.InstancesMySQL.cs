/*
 * Builds and runs a filtered, paged query for workflow process instances in a MySQL store. Option
 * fields become WHERE fragments, JOIN clauses and named parameters, which are put together into
 * one FROM/WHERE text. That text is used twice on one command: first for a COUNT, then, only when
 * the count is above zero, for a SELECT of the requested columns with ordering and an optional
 * LIMIT/OFFSET. Columns that are not system columns are read from the persistence table through
 * LEFT JOINs whose aliases come from a helper keyed by column and index. Rows come back as
 * name-to-value dictionaries, with string cells parsed as JSON and 16-byte binary cells turned
 * into Guids.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MySqlConnector;
using Npgsql;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.MongoDB;
using RenvoVio.Workflow.MSSQL;
using RenvoVio.Workflow.MySQL;
using RenvoVio.Workflow.Oracle;
using RenvoVio.Workflow.PostgreSQL;

namespace RenvoVio.WorkflowServer
{
    public static partial class DatabaseOperations
    {
#region MySQL

        /// <summary>
        /// Allowed comparison operators for filter items. The term is written straight into the SQL
        /// text, so any trimmed term outside this set makes the query method throw. Matching
        /// ignores case, so "LIKE" passes as well as "like".
        /// </summary>
        private static readonly HashSet<string> MySqlFilterTerms = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "=", "<>", "!=", ">", ">=", "<", "<=", "like", "not like"
        };

        /// <summary>
        /// Doubles each backtick so a name can sit inside backtick quotes without closing them; for
        /// example a`b becomes a``b. Null gives an empty string.
        /// </summary>
        private static string QuoteMySqlInstancesIdentifier(string name)
        {
            return (name ?? string.Empty).Replace("`", "``");
        }

		/// <summary>
		/// Returns the matching rows and the total match count. An unknown FormData or a
		/// non-numeric Status returns early, before any connection is opened.
		/// </summary>
		private static async Task<GetInstancesResults> GetInstancesAsync(MySQLProvider provider, DatabaseOperationsInstanceOptions options,
            WorkflowRuntime workflowRuntime)
        {
            // Conditions collected here are joined with AND. Join clauses go into sqlfrom, and
            // wheres receives the finished WHERE text, starting with the scheme IN list when there
            // is one.
            List<string> sqlwhere = new List<string>();
            List<string> sqlfrom = new List<string>();
            List<MySqlParameter> parameters = new List<MySqlParameter>();
            StringBuilder wheres = new StringBuilder();

            // Counts the filter items that reach the end of the filter loop. It goes into join
            // aliases and parameter names, so each filter gets its own names.
            int parameterIndex = 0;

            if (options.ProcessId != null)
            {
                sqlwhere.Add($"{provider.WorkflowProcessInstance.DbTableName}.`Id` = @processId");
                // The instance Id column is binary, so the Guid is sent as a Binary parameter.
                parameters.Add(new MySqlParameter("processId", MySqlDbType.Binary) {Value = options.ProcessId.Value});
            }

            // Each scheme code gets its own parameter, code0, code1 and so on. With two schemes
            // this yields "in (@code0,@code1)". The clause goes straight into wheres, so it comes
            // ahead of every other condition.
            if (options.Schemes?.Count > 0) {
                string[] schemeCodes = options.Schemes.ToArray();
                var schemeCodeParameterNames = new string[schemeCodes.Length];
                for (var i = 0; i < schemeCodes.Length; i++) {
                    schemeCodeParameterNames[i] = $"code{i}";
                    parameters.Add(new MySqlParameter(schemeCodeParameterNames[i], MySqlDbType.VarString) { Value = schemeCodes[i] });
                }
                var whereIn = string.Join(",", schemeCodeParameterNames.Select(p => "@" + p).ToArray());
                var whereSchemeCode = $"({provider.WorkflowProcessScheme.DbTableName}.`SchemeCode` in ({whereIn}))";
                wheres.Append(whereSchemeCode);
            }
            
            if (!string.IsNullOrEmpty(options.IdentityId))
            {
                // Only runs when IdentityId is set. "all" adds nothing, "my" adds a creator
                // filter, "inbox" requires an inbox row for the identity, and "outbox" requires a
                // transition executed by it. Any other value gives null items and a zero count.
                switch (options.FormData)
                {
                    case "all":
                        break;
                    case "my":
                        // The creator condition is appended to the caller's Filter list, so the
                        // filter loop below handles it like any other filter. Filter must be
                        // non-null here, since Add is called on it.
                        options.Filter.Add(new Dictionary<string, object>{{"column", "creatorIdentity"}, {"value", options.IdentityId}});
                        break;
                    case "inbox":
                        sqlfrom.Add($"INNER JOIN {provider.WorkflowInbox.DbTableName} ON {provider.WorkflowInbox.DbTableName}.`ProcessId` = {provider.WorkflowProcessInstance.DbTableName}.`Id` AND {provider.WorkflowInbox.DbTableName}.`IdentityId` = @identityId");
                        parameters.Add(new MySqlParameter("identityId", MySqlDbType.VarChar) {Value = options.IdentityId});
                        break;
                    case "outbox":
                        // EXISTS only tests for a matching transition, so an instance with several
                        // transitions by the same executor still appears once.
                        sqlwhere.Add($"EXISTS (SELECT * FROM {provider.WorkflowProcessTransitionHistory.DbTableName} WHERE {provider.WorkflowProcessInstance.DbTableName}.`Id` = {provider.WorkflowProcessTransitionHistory.DbTableName}.`ProcessId` AND {provider.WorkflowProcessTransitionHistory.DbTableName}.`ExecutorIdentityId` = @executorId)");
                        parameters.Add(new MySqlParameter("executorId", MySqlDbType.VarChar) {Value = options.IdentityId});
                        break;
                    default:
                        return new GetInstancesResults(null, 0);
                }
            }

            if (options.Filter != null)
            {
                foreach (var filteritem in options.Filter)
                {
                    // An item with no column is skipped. Because continue bypasses the increment
                    // at the loop's end, parameterIndex does not advance for it.
                    var column = filteritem.ContainsKey("column") ? filteritem["column"]?.ToString() : null;

                    if (string.IsNullOrEmpty(column))
                        continue;

                    var term = filteritem.ContainsKey("term") ? filteritem["term"]?.ToString() : null;

                    // A missing or empty term means equality.
                    if (string.IsNullOrEmpty(term))
                        term = "=";

                    if (!MySqlFilterTerms.Contains(term.Trim()))
                        throw new Exception($"The {term} term is unsupported!");

                    var value = filteritem.ContainsKey("value") ? filteritem["value"] : null;

                    // System columns are compared directly through the alias helper. The value's
                    // parameter type is VarChar for strings and Int32 for everything else.
                    if(DatabaseOperationsInstanceOptions.SystemColumns.Contains(column))
                    {
                        // A system column filter uses the parameter name column + "_PF" plus the
                        // filter index, so two filters on the same system column get distinct
                        // parameter names.
                        string pname = column + "_PF" + parameterIndex;
                        sqlwhere.Add( $"{GetInstancesMySqlTableAlias(provider, column, parameterIndex)}.`{QuoteMySqlInstancesIdentifier(GetInstancesColumn(column))}` {term} @{pname}");
                        parameters.Add(new MySqlParameter(pname, value is string ? MySqlDbType.VarChar : MySqlDbType.Int32)
                        {
                            Value = value
                        });
                    }
                    else
                    {
                        // A column that is already in Columns gets its join in the Columns loop
                        // below, with index 0. Every filter with another index needs an extra join
                        // here.
                        if (!options.Columns.Contains(column) || parameterIndex != 0)
                        {
                            // Each filter on a non-system column, other than a first filter on a
                            // column listed in Columns, gets its own persistence join. The join is aliased with
                            // parameterIndex, so two filters on the same parameter do not share an
                            // alias.
                            sqlfrom.Add( $"LEFT JOIN {provider.WorkflowProcessInstancePersistence.DbTableName} {GetInstancesMySqlTableAlias(provider, column,parameterIndex)} ON {GetInstancesMySqlTableAlias(provider, column, parameterIndex)}.`ProcessId` = {provider.WorkflowProcessInstance.DbTableName}.`Id` AND {GetInstancesMySqlTableAlias(provider, column, parameterIndex)}.`ParameterName` = @pf{parameterIndex}_name");
                            // Holds the filter's column name, which is matched against
                            // ParameterName in the join above.
                            parameters.Add(new MySqlParameter($"pf{parameterIndex}_name", MySqlDbType.VarChar) {Value = column});
                        }

                        // The parameter is named after the join alias, so the alias must also be a
                        // usable parameter name. The value is sent wrapped in double quotes; for
                        // example abc is sent as "abc".
                        if (value is string)
                        {
                            sqlwhere.Add( $"{GetInstancesMySqlTableAlias(provider, column, parameterIndex)}.`{QuoteMySqlInstancesIdentifier(GetInstancesColumn(column))}` {term} @{GetInstancesMySqlTableAlias(provider, column, parameterIndex)}");
                            parameters.Add(new MySqlParameter(GetInstancesMySqlTableAlias(provider, column, parameterIndex)??"", MySqlDbType.VarChar)
                            {
                                Value = $"\"{value}\""
                            });
                        }
                        else if (value is int || value is long)
                        {
                            // Integer values are compared with an Int32-typed parameter named
                            // after the alias.
                            sqlwhere.Add( $"{GetInstancesMySqlTableAlias(provider, column, parameterIndex)}.`{QuoteMySqlInstancesIdentifier(GetInstancesColumn(column))}` {term} @{GetInstancesMySqlTableAlias(provider, column, parameterIndex)}");
                            parameters.Add(new MySqlParameter(GetInstancesMySqlTableAlias(provider, column, parameterIndex)??"", MySqlDbType.Int32)
                            {
                                Value = value
                            });
                        }
                        else if (value == null)
                        {
                            // A null value becomes a null test. "=" gives "is null", and any other
                            // allowed term, such as "<>" or "like", gives "is not null".
                            if (term == "=")
                            {
                                sqlwhere.Add( $"{GetInstancesMySqlTableAlias(provider, column, parameterIndex)}.`{QuoteMySqlInstancesIdentifier(GetInstancesColumn(column))}` is null");
                            }
                            else
                            {
                                sqlwhere.Add( $"{GetInstancesMySqlTableAlias(provider, column, parameterIndex)}.`{QuoteMySqlInstancesIdentifier(GetInstancesColumn(column))}` is not null");
                            }
                        }
                        else
                        {
                            // Any other value type, such as a double or bool, stops the query with
                            // an exception.
                            throw new Exception($"The {value.GetType().Name} type is unsupported!");
                        }
                    }
                    

                    // Increments only for items that passed the column check, so aliases and
                    // parameter names stay distinct per processed filter.
                    parameterIndex++;
                }
            }

            // Status must parse as a byte (0–255). A blank Status adds no condition, while text
            // such as "done" or "300" fails to parse and returns empty results.
            if (byte.TryParse(options.Status, out var status))
            {
                sqlwhere.Add( $"{provider.WorkflowProcessInstanceStatus.DbTableName}.`Status` = @instanceStatus");
                parameters.Add(new MySqlParameter("instanceStatus", status));
            }
            else if (!string.IsNullOrWhiteSpace(options.Status))
                return GetInstancesResults.Empty();

            if (options.FromCreationDate != null)
            {
                // Each date bound goes through ConvertUtcDateTime with the runtime before
                // comparison. Both bounds are inclusive.
                var converted = ConvertUtcDateTime(workflowRuntime, options.FromCreationDate.Value);
                sqlwhere.Add( provider.WorkflowProcessInstance.DbTableName + ".`CreationDate` >= @fromCreateOn");
                parameters.Add(new MySqlParameter("fromCreateOn", converted));
            }

            if (options.ToCreationDate != null)
            {
                var converted = ConvertUtcDateTime(workflowRuntime, options.ToCreationDate.Value);
                sqlwhere.Add( provider.WorkflowProcessInstance.DbTableName + ".`CreationDate` <= @toCreateOn");
                parameters.Add(new MySqlParameter("toCreateOn", converted));
            }

            if (options.FromLastTransitionDate != null)
            {
                var converted = ConvertUtcDateTime(workflowRuntime, options.FromLastTransitionDate.Value);
                sqlwhere.Add( provider.WorkflowProcessInstance.DbTableName + ".`LastTransitionDate` >= @fromModifiedOn");
                parameters.Add(new MySqlParameter("fromModifiedOn", converted));
            }

            if (options.ToLastTransitionDate != null)
            {
                var converted = ConvertUtcDateTime(workflowRuntime, options.ToLastTransitionDate.Value);
                sqlwhere.Add( provider.WorkflowProcessInstance.DbTableName + ".`LastTransitionDate` <= @toModifiedOn");
                parameters.Add(new MySqlParameter("toModifiedOn", converted));
            }

            if (!string.IsNullOrEmpty(options.TenantId))
            {
                // Tenant, scheme code, activity and state filters are exact matches, each added
                // only when its option is non-empty.
                sqlwhere.Add( $"{provider.WorkflowProcessInstance.DbTableName}.`TenantId` = @tenantId");
                parameters.Add(new MySqlParameter("tenantId", options.TenantId));
            }

            if (!string.IsNullOrEmpty(options.SchemeCode))
            {
                sqlwhere.Add( $"{provider.WorkflowProcessScheme.DbTableName}.`SchemeCode` = @schemeCode");
                parameters.Add(new MySqlParameter("schemeCode", options.SchemeCode));
            }

            if (!string.IsNullOrEmpty(options.ActivityName))
            {
                sqlwhere.Add( $"{provider.WorkflowProcessInstance.DbTableName}.`ActivityName` = @activityName");
                parameters.Add(new MySqlParameter("activityName", options.ActivityName));
            }

            if (!string.IsNullOrEmpty(options.StateName))
            {
                sqlwhere.Add( $"{provider.WorkflowProcessInstance.DbTableName}.`StateName` = @stateName");
                parameters.Add(new MySqlParameter("stateName", options.StateName));
            }

            if (!string.IsNullOrEmpty(options.Search))
            {
                // A single search parameter is shared by every search condition built in the
                // column loop. Its value is used as given, so the caller supplies any LIKE
                // wildcards.
                parameters.Add(new MySqlParameter("search", options.Search));
            }

            var sqlWhereSearch = new List<string>();
            var columnIndex = 0;
            // Adds an index-0 persistence join for each non-system column. Its name parameter is
            // pc{columnIndex}_name, and columnIndex counts only non-system columns. When Search is
            // set, the loop also builds one LIKE condition per column.
            foreach (var column in options.Columns)
            {
                if (!DatabaseOperationsInstanceOptions.SystemColumns.Contains(column))
                {
                    sqlfrom.Add(
                        $"LEFT JOIN {provider.WorkflowProcessInstancePersistence.DbTableName} {GetInstancesMySqlTableAlias(provider, column,0)} ON {GetInstancesMySqlTableAlias(provider,column,0)}.`ProcessId` = {provider.WorkflowProcessInstance.DbTableName}.`Id` AND {GetInstancesMySqlTableAlias(provider,column,0)}.`ParameterName` = @pc{columnIndex}_name");
                    parameters.Add(new MySqlParameter($"pc{columnIndex}_name", MySqlDbType.VarChar) {Value = column});
                    columnIndex++;
                }

                if (!string.IsNullOrEmpty(options.Search))
                {
                    if (column != "Id")
                    {
                        // Matches the search text against this column's value through the same
                        // alias that is used for selection.
                        sqlWhereSearch.Add($"{GetInstancesMySqlTableAlias(provider,column,0)}.`{QuoteMySqlInstancesIdentifier(GetInstancesColumn(column))}` like @search");
                    }
                    else
                    {
                        // Id is binary, so its text form is rebuilt from hex. The first three
                        // groups are byte-reversed to match the Guid byte layout used when reading
                        // rows: hex beginning 33221100 gives "00112233-". Search text can
                        // therefore be matched against the displayed Guid.
                        sqlWhereSearch.Add($@"concat(
        substr(hex(`{provider.WorkflowProcessInstance.DbTableName}`.`Id`), 7, 2), 
        substr(hex(`{provider.WorkflowProcessInstance.DbTableName}`.`Id`), 5, 2), 
		substr(hex(`{provider.WorkflowProcessInstance.DbTableName}`.`Id`), 3, 2),
        substr(hex(`{provider.WorkflowProcessInstance.DbTableName}`.`Id`), 1, 2), '-',
		substr(hex(`{provider.WorkflowProcessInstance.DbTableName}`.`Id`), 11, 2), 
        substr(hex(`{provider.WorkflowProcessInstance.DbTableName}`.`Id`), 9, 2), '-',
		substr(hex(`{provider.WorkflowProcessInstance.DbTableName}`.`Id`), 15, 2), 
        substr(hex(`{provider.WorkflowProcessInstance.DbTableName}`.`Id`), 13, 2), '-', 
		substr(hex(`{provider.WorkflowProcessInstance.DbTableName}`.`Id`), 17, 4), '-', 
        substr(hex(`{provider.WorkflowProcessInstance.DbTableName}`.`Id`), 21)) like @search");
                    }
                }
            }
            

            // Filter conditions are combined with AND in one parenthesised group, then ANDed after
            // any scheme IN clause.
            if (sqlwhere.Count > 0)
            {
                if (wheres.Length > 0)
                {
                    wheres.Append(" AND ");
                }
                wheres.AppendFormat("({0})", string.Join(" AND ", sqlwhere));
            }

            // Search conditions are combined with OR: a row matches if any column matches. The
            // group as a whole is ANDed with the filters.
            if (sqlWhereSearch.Count > 0)
            {
                if (wheres.Length > 0)
                {
                    wheres.Append(" AND ");
                }

                wheres.AppendFormat("({0})", string.Join(" OR ", sqlWhereSearch));
            }

            // Without a Sort option, results are ordered by instance Id.
            string querySort = $" ORDER BY " + provider.WorkflowProcessInstance.DbTableName + ".`Id`";

            if (!string.IsNullOrWhiteSpace(options.Sort))
            {
                // Sort has the form "column direction". The column's first letter is uppercased,
                // and a direction other than asc or desc is dropped. For example, "creationDate
                // DESC" becomes column CreationDate with direction DESC.
                var sortArray = options.Sort.Split(' ');
                var column = sortArray[0];
                column = column.First().ToString().ToUpper() + column.Substring(1);
                string direction = string.Empty;
                if (sortArray.Length > 1)
                    direction = sortArray[1];
                if (!direction.Equals("asc", StringComparison.OrdinalIgnoreCase) && !direction.Equals("desc", StringComparison.OrdinalIgnoreCase))
                    direction = string.Empty;
                querySort =      $" ORDER BY {GetInstancesMySqlTableAlias(provider, column, 0)}.`{QuoteMySqlInstancesIdentifier(GetInstancesColumn(column))}` {direction}";
            }

            var items = new List<Dictionary<string, object>>();
            var count = 0L;

            
            // These joins are always added last. The status condition and the scheme conditions
            // refer to these tables, so the joins must be present whenever those conditions are
            // used.
            sqlfrom.Add($"LEFT JOIN {provider.WorkflowProcessInstanceStatus.DbTableName} ON {provider.WorkflowProcessInstanceStatus.DbTableName}.`Id` = {provider.WorkflowProcessInstance.DbTableName}.`Id`");
            sqlfrom.Add($"LEFT JOIN {provider.WorkflowProcessScheme.DbTableName} ON {provider.WorkflowProcessScheme.DbTableName}.`Id` = {provider.WorkflowProcessInstance.DbTableName}.`SchemeId`");

            // Holds everything after FROM: the instance table, then all joins and the WHERE
            // clause. The count and select queries both reuse it.
            var query = new StringBuilder(provider.WorkflowProcessInstance.DbTableName + " ");

            query.Append(string.Join(" ", sqlfrom));

            if (wheres.Length > 0)
            {
                query.Append(" WHERE ");
                query.Append(wheres);
            }

            // The returned connection may not be open yet, so its state is checked before use.
            var connection = provider.OpenConnection();

            try
            {
                if (connection.State != ConnectionState.Open)
                {
                    await connection.OpenAsync();
                }

                var qc = $"SELECT COUNT({provider.WorkflowProcessInstance.DbTableName}.`Id`) FROM {query}";
                

                using (var command = new MySqlCommand(qc, connection))
                {
                    // Each collected parameter is added as a new MySqlParameter carrying the same
                    // name, type and value.
                    command.Parameters.AddRange(parameters.Select(c => new MySqlParameter(c.ParameterName, c.MySqlDbType) { Value = c.Value }).ToArray());
                    
                    // COUNT returns a 64-bit value, which is read here as long.
                    count = (long)await command.ExecuteScalarAsync().ConfigureAwait(false);
                    
                    // With a zero count the SELECT is skipped and items stays empty.
                    if (count > 0)
                    {
                        // Each column is selected under its requested name, so the result
                        // dictionaries are keyed by those names.
                        var columns = string.Join(", ", options.Columns.Select(c => $"{GetInstancesMySqlTableAlias(provider, c, 0)}.`{QuoteMySqlInstancesIdentifier(GetInstancesColumn(c))}` as `{QuoteMySqlInstancesIdentifier(c)}`"));
                        var q = $"SELECT {columns} FROM {query} {querySort}";

                        // With Take below 1 there is no LIMIT, and Skip is ignored.
                        if (options.Take >= 1)
                        {
                            q += $" LIMIT {options.Take} OFFSET {options.Skip}";
                        }

                        // The count command is reused, so the parameters already attached to it
                        // serve the SELECT as well.
                        command.CommandText = q;

                        await using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                        {
                            while (reader.Read())
                            {
                                var item = new Dictionary<string, object>();

                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    // String cells are parsed as JSON through
                                    // DynamicParameter.ParseJson rather than returned as raw text.
                                    if (reader[i] is string s)
                                    {
                                        item.Add(reader.GetName(i), DynamicParameter.ParseJson(s));
                                    }
                                    else if (reader[i] is byte[] b)
                                    {
                                        // Only 16-byte arrays become Guids; binary cells of any
                                        // other length are returned as they are.
                                        if (b.Length == 16)
                                            item.Add(reader.GetName(i), new Guid(b));
                                        else
                                            item.Add(reader.GetName(i), reader[i]);
                                    }
                                    else
                                        item.Add(reader.GetName(i), reader[i]);

                                }

                                items.Add(item);
                            }
                        }
                    }
                }
            }
            finally
            {
                // Runs in finally, so the connection is disposed even when a query throws.
                await connection.DisposeAsync();
            }

            return new GetInstancesResults(items, count);
        }

#endregion
    }
}
