/*
 * Maps the Oracle WorkflowServerUser table to user entities and User models for lookup, filtered
 * paging, counting, update, delete and insert. The constructor registers the column layout that
 * the DbObject base uses for its generic select, select-by-key and insert calls, while most query
 * methods build their own SQL text. BuildFilter turns a UserFilter into a WHERE clause plus bind
 * parameters, and both the count and the paged list use it, so a count and its pages cover the
 * same rows. Rows come back as WorkflowServerUserEntity and become User models through
 * WorkflowServerUserEntity.GetModel. A lock Guid is set fresh on insert and replaced on each
 * update, so UpdateUserAsync changes a row only while the caller's old lock still matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Oracle;
using RenvoVio.WorkflowServer.Model.Entity;
using RenvoVio.WorkflowServer.Model.Users;
using Oracle.ManagedDataAccess.Client;

namespace RenvoVio.WorkflowServer.Model.Oracle
{
    public class WorkflowServerUser : DbObject<WorkflowServerUserEntity>
    {
        /// <summary>
        /// Whitelist of upper-case column names that BuildSort may paste into ORDER BY text; a
        /// requested column outside this set is dropped and the caller's default order is used
        /// instead.
        /// </summary>
        private static readonly HashSet<string> SortableColumns = new HashSet<string>
        {
            "ID", "NAME", "EMAIL", "PHONE", "EXTERNALID", "TENANTID", "ISLOCKED"
        };

        /// <summary>
        /// Registers the table's columns with the base class: Id is the key column stored as Raw
        /// bytes, Roles and Extensions are NClob, IsLocked is a Byte, and columns without a Type
        /// keep the base's default.
        /// </summary>
        public WorkflowServerUser(string schemaName, int commandTimeout) : base(schemaName, "WorkflowServerUser", commandTimeout)
        {
            DBColumns.AddRange(new[]
            {
                new ColumnInfo {Name = nameof(WorkflowServerUserEntity.Id), Type = OracleDbType.Raw, IsKey = true},
                new ColumnInfo {Name = nameof(WorkflowServerUserEntity.Name)},
                new ColumnInfo {Name = nameof(WorkflowServerUserEntity.Email)},
                new ColumnInfo {Name = nameof(WorkflowServerUserEntity.Phone)},
                new ColumnInfo {Name = nameof(WorkflowServerUserEntity.ExternalId)},
                new ColumnInfo {Name = nameof(WorkflowServerUserEntity.Lock), Type = OracleDbType.Raw},
                new ColumnInfo {Name = nameof(WorkflowServerUserEntity.TenantId)},
                new ColumnInfo {Name = nameof(WorkflowServerUserEntity.Roles), Type = OracleDbType.NClob},
                new ColumnInfo {Name = nameof(WorkflowServerUserEntity.Extensions), Type = OracleDbType.NClob},
                new ColumnInfo {Name = nameof(WorkflowServerUserEntity.IsLocked), Type = OracleDbType.Byte},
            });
        }

        public async Task<User> GetUserAsync(OracleConnection connection, Guid id)
        {
            // Looks the row up by its key column; a missing row gives null rather than a model.
            var result = await SelectByKeyAsync(connection, id).ConfigureAwait(false);
            return result == null ? null : WorkflowServerUserEntity.GetModel(result);
        }

        public async Task<User> GetUserByEmailAsync(OracleConnection connection, string email, string tenantId)
        {
            // A null tenant has to be matched with IS NULL, because a comparison with NULL never
            // matches in SQL; for the same reason the tenantId parameter is added only when a
            // tenant is given.
            string additionalFilter = tenantId == null ? "IS NULL" : "= :tenantId";
            string commandText = $"SELECT * FROM {ObjectName} WHERE EMAIL = :email AND TENANTID {additionalFilter}";

            List<OracleParameter> parameters = new List<OracleParameter>
            {
                new OracleParameter("email", OracleDbType.NVarchar2, email, System.Data.ParameterDirection.Input)
            };

            if (tenantId != null)
            {
                parameters.Add(new OracleParameter("tenantId", OracleDbType.NVarchar2, tenantId, System.Data.ParameterDirection.Input));
            }

            // Only the first matching row becomes the model, and no rows gives null.
            var result = (await SelectAsync(connection, commandText, parameters.ToArray())
                              .ConfigureAwait(false)).FirstOrDefault();

            return result == null ? null : WorkflowServerUserEntity.GetModel(result);
        }

        /// <summary>
        /// Counts the rows matching the same filter that GetUsersAsync pages over, without sort or
        /// paging. The connection is opened here if it is not already open, and the scalar result
        /// is converted to int.
        /// </summary>
        public async Task<int> GetUserCountAsync(OracleConnection connection, UserRequest request)
        {
            var filterResult = BuildFilter(request.Filter);
            var filter = filterResult.filter;
            var parameters = filterResult.sqlParameters;
            var commandText = "SELECT COUNT(*) FROM " + ObjectName + " " + filter;

            if (connection.State != System.Data.ConnectionState.Open)
                await connection.OpenAsync().ConfigureAwait(false);

            using var command = connection.CreateCommand();
            command.CommandText = commandText;

            if (parameters.Count > 0)
                command.Parameters.AddRange(parameters.ToArray());
            
            return Convert.ToInt32(await command.ExecuteScalarAsync().ConfigureAwait(false));
        }

        public Task<WorkflowServerUserEntity[]> GetUsersAsync(OracleConnection connection, UserRequest request)
        {
            var filterResult = BuildFilter(request.Filter);
            var filter = filterResult.filter;
            var parameters = filterResult.sqlParameters;

            // BuildSort returns null for a missing or non-whitelisted column, and that falls back
            // to ordering by tenant, then name.
            var sort = BuildSort(request.Sort) ?? "ORDER BY TENANTID, NAME";
            var commandText = $"SELECT * from {ObjectName} {filter} {sort} OFFSET :offset ROWS " +
                              $"FETCH NEXT :pagesize ROWS ONLY";

            // PageIndex is 1-based: with PageSize 20, PageIndex 1 skips 0 rows and PageIndex 3
            // skips 40, after which FETCH NEXT returns up to 20 rows.
            parameters.Add(new OracleParameter("offset", OracleDbType.Int32, request.PageSize * (request.PageIndex - 1), System.Data.ParameterDirection.Input));
            parameters.Add(new OracleParameter("pagesize", OracleDbType.Int32, request.PageSize, System.Data.ParameterDirection.Input));

            return SelectAsync(connection, commandText, parameters.ToArray());
        }

        /// <summary>
        /// Unpaged, unsorted variant that returns every row matching the filter; an empty filter
        /// yields all rows.
        /// </summary>
        public Task<WorkflowServerUserEntity[]> GetUsersAsync(OracleConnection connection, UserFilter userFilter)
        {
            var filterResult = BuildFilter(userFilter);
            var filter = filterResult.filter;
            var parameters = filterResult.sqlParameters;

            var commandText = "SELECT * from " + ObjectName + " " + filter;

            return SelectAsync(connection, commandText, parameters.ToArray());
        }

        public Task<int> UpdateUserAsync(OracleConnection connection, User user, Guid oldLock, OracleTransaction transaction = null)
        {
            // Writes all editable fields and the new lock in one statement. The WHERE clause
            // matches only while the stored lock still equals oldLock, so a row changed since the
            // caller read it is left untouched. Roles are stored as a JSON string, and a null
            // tenant, external id or extensions value becomes DBNull.
            var commandText = $"UPDATE {ObjectName} SET NAME = :name, EMAIL = :email, PHONE = :phone, ROLES = :roles, " +
                              "LOCKFLAG = :newLock, TENANTID = :tenantId, EXTERNALID = :externalId, ISLOCKED = :isLocked, EXTENSIONS = :extensions WHERE Id = :id AND LOCKFLAG = :oldLock";
            return ExecuteCommandNonQueryAsync(connection, commandText, transaction,
                new OracleParameter("name", OracleDbType.NVarchar2, user.Name, System.Data.ParameterDirection.Input),
                new OracleParameter("email", OracleDbType.NVarchar2, user.Email, System.Data.ParameterDirection.Input),
                new OracleParameter("phone", OracleDbType.NVarchar2, user.Phone, System.Data.ParameterDirection.Input),
                new OracleParameter("roles", OracleDbType.NClob, JsonConvert.SerializeObject(user.Roles), System.Data.ParameterDirection.Input),
                new OracleParameter("id", OracleDbType.Raw, user.Id.ToByteArray(), System.Data.ParameterDirection.Input),
                new OracleParameter("newLock", OracleDbType.Raw, user.Lock.ToByteArray(), System.Data.ParameterDirection.Input),
                new OracleParameter("tenantId", OracleDbType.NVarchar2) { Value = (object)user.TenantId ?? DBNull.Value },
                new OracleParameter("externalId", OracleDbType.NVarchar2) { Value = (object)user.ExternalId ?? DBNull.Value },
                new OracleParameter("extensions", OracleDbType.NClob) { Value = (object)user.Extensions ?? DBNull.Value },
                new OracleParameter("isLocked", OracleDbType.Byte, user.IsLocked, System.Data.ParameterDirection.Input),
                new OracleParameter("oldLock", OracleDbType.Raw, oldLock.ToByteArray(), System.Data.ParameterDirection.Input));
        }
        

        public Task<int> DeleteUsersAsync(OracleConnection connection, Guid[] ids)
        {
            // Each id is written as a HEXTORAW literal of Guid.ToByteArray's bytes with
            // BitConverter's dashes removed. This is the same byte layout the Raw key parameters
            // use, so the literals match the stored ids.
            var strids = ids.Select(x => $"HEXTORAW('{BitConverter.ToString(x.ToByteArray()).Replace("-", string.Empty)}')");
            var commandText = $"DELETE FROM {ObjectName} WHERE Id IN ({string.Join(",", strids)})";
            return ExecuteCommandNonQueryAsync(connection, commandText);
        } 

        public async Task<User[]> GetAllAsync(OracleConnection connection)
        {
            // Loads every row in the table and converts each one to a User model.
            var result = await SelectAllAsync(connection).ConfigureAwait(false);
            return result.Select(WorkflowServerUserEntity.GetModel).ToArray();
        }

        /// <summary>
        /// Returns an ORDER BY clause, or null when no sort is given or the column is unknown. For
        /// example, column "email" with Asc becomes "ORDER BY EMAIL ASC", and any direction other
        /// than Asc gives DESC.
        /// </summary>
        private static string BuildSort(ColumnSort sort)
        {
            if (sort == null)
                return null;

            var direction = sort.Direction == SortDirection.Asc ? "ASC" : "DESC";
            var column = sort.Column?.ToUpper() ?? string.Empty;

            if (!SortableColumns.Contains(column))
                return null;

            return "ORDER BY " + column + " " + direction;
        }

        private static (string filter, List<OracleParameter> sqlParameters) BuildFilter(UserFilter filter)
        {
            // Shared through GetKeyword's closure: the first condition added gets WHERE and every
            // later one gets AND, so any combination of conditions can be skipped.
            bool isFirst = true;

            string GetKeyword()
            {
                if (isFirst)
                {
                    isFirst = false;
                    return "WHERE";
                }
                else
                {
                    return "AND";
                }
            }

            var sqlParameters = new List<OracleParameter>();

            var sb = new StringBuilder();

            // Each non-blank field adds a case-insensitive substring match. For example, Email
            // "ann" and Name "Lee" give " WHERE UPPER(EMAIL) LIKE UPPER('%' || :Email || '%') AND
            // UPPER(NAME) LIKE UPPER('%' || :Name || '%')" with two parameters. An empty filter
            // gives an empty string and no parameters.
            AddLikeFilter(sb, sqlParameters, GetKeyword, filter.Email, nameof(WorkflowServerUserEntity.Email).ToUpper(), nameof(WorkflowServerUserEntity.Email));
            AddLikeFilter(sb, sqlParameters, GetKeyword, filter.Phone, nameof(WorkflowServerUserEntity.Phone).ToUpper(), nameof(WorkflowServerUserEntity.Phone));
            AddLikeFilter(sb, sqlParameters, GetKeyword, filter.Name, nameof(WorkflowServerUserEntity.Name).ToUpper(), nameof(WorkflowServerUserEntity.Name));
            AddLikeFilter(sb, sqlParameters, GetKeyword, filter.TenantId, nameof(WorkflowServerUserEntity.TenantId).ToUpper(), nameof(WorkflowServerUserEntity.TenantId));
            // The Role value is matched against the Roles column, which holds the JSON text of the
            // role list, so it matches when the text appears anywhere in that JSON.
            AddLikeFilter(sb, sqlParameters, GetKeyword, filter.Role, nameof(WorkflowServerUserEntity.Roles).ToUpper(), nameof(filter.Role));

            if (!string.IsNullOrWhiteSpace(filter.Search))
            {
                sb.Append($" {GetKeyword()}");
                
                // A search text that parses as a Guid is treated as an exact id lookup instead of
                // a text search.
                if (Guid.TryParse(filter.Search, out Guid searchId))
                {
                    sb.Append($" Id = :SearchId");
                    sqlParameters.Add(new OracleParameter("SearchId", OracleDbType.Raw, searchId.ToByteArray(), System.Data.ParameterDirection.Input));
                }
                else
                {
                    // Otherwise the one Search parameter is matched as a substring of email,
                    // phone, name, tenant or roles. The alternatives are grouped in parentheses so
                    // that the OR chain combines correctly with earlier AND conditions.
                    sb.Append($" (UPPER({nameof(WorkflowServerUserEntity.Email)}) LIKE UPPER('%' || :{nameof(filter.Search)} || '%') OR");
                    sb.Append($" UPPER({nameof(WorkflowServerUserEntity.Phone)}) LIKE UPPER('%' || :{nameof(filter.Search)} || '%') OR");
                    sb.Append($" UPPER({nameof(WorkflowServerUserEntity.Name)}) LIKE UPPER('%' || :{nameof(filter.Search)} || '%') OR");
                    sb.Append($" UPPER({nameof(WorkflowServerUserEntity.TenantId)}) LIKE UPPER('%' || :{nameof(filter.Search)} || '%') OR");
                    sb.Append($" UPPER({nameof(WorkflowServerUserEntity.Roles)}) LIKE UPPER('%' || :{nameof(filter.Search)} || '%'))");
                    sqlParameters.Add(new OracleParameter(nameof(filter.Search), OracleDbType.NVarchar2, filter.Search, System.Data.ParameterDirection.Input));
                }


            }

            return (sb.ToString(), sqlParameters);
        }

        private static void AddLikeFilter(StringBuilder sb,
            List<OracleParameter> sqlParameters,
            Func<string> getKeyword,
            string value,
            string column,
            string paramName)
        {
            // Blank or whitespace values add nothing and do not use up the WHERE keyword.
            if (!string.IsNullOrWhiteSpace(value))
            {
                sb.Append($" {getKeyword()} UPPER({column}) LIKE UPPER('%' || :{paramName} || '%')");
                sqlParameters.Add(new OracleParameter(paramName, OracleDbType.NVarchar2, value, System.Data.ParameterDirection.Input));
            }
        }

        public async Task<User> CreateUserAsync(OracleConnection connection, UserEditModel form, OracleTransaction transaction = null)
        {

            // A missing form Id gets a fresh Guid, Lock starts as a new Guid for later
            // UpdateUserAsync checks, and null Roles are stored as an empty JSON array.
            var user = new WorkflowServerUserEntity()
            {
                Id = form.Id ?? Guid.NewGuid(),
                Email = form.Email,
                Phone = form.Phone,
                Name = form.Name,
                Lock = Guid.NewGuid(),
                Roles = JsonConvert.SerializeObject(form.Roles ?? new List<string>()),
                TenantId = form.TenantId,
                Extensions = form.Extensions
            };


            await InsertAsync(connection, user, transaction).ConfigureAwait(false);
            // The returned model is built from the entity just inserted, not reread from the
            // database.
            return WorkflowServerUserEntity.GetModel(user);
        }
    }
}
