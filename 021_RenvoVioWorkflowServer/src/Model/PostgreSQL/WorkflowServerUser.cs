using NpgsqlTypes;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.PostgreSQL;
using RenvoVio.WorkflowServer.Model.Entity;
using RenvoVio.WorkflowServer.Model.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Npgsql;
using Newtonsoft.Json;

namespace RenvoVio.WorkflowServer.Model.PostgreSQL
{
    /// <summary>
    /// Represents a user in the workflow server database.
    /// </summary>
    public class WorkflowServerUser : DbObject<WorkflowServerUserEntity>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WorkflowServerUser"/> class.
        /// </summary>
        /// <param name="schemaName">The name of the schema containing the table.</param>
        /// <param name="commandTimeout">The command execution timeout.</param>
        public WorkflowServerUser(string schemaName, int commandTimeout)
            : base(schemaName, "WorkflowServerUser", commandTimeout)
        {
            DBColumns.AddRange(new ColumnInfo[]
            {
                new ColumnInfo()
                {
                    Name = "Id",
                    Type = NpgsqlDbType.Uuid,
                    IsKey = true
                },
                new ColumnInfo()
                {
                    Name = "Name",
                    Type = NpgsqlDbType.Varchar,
                    Size = 256
                },
                new ColumnInfo()
                {
                    Name = "Email",
                    Type = NpgsqlDbType.Varchar,
                    Size = 256
                },
                new ColumnInfo()
                {
                    Name = "Phone",
                    Type = NpgsqlDbType.Varchar,
                    Size = 256
                },
                new ColumnInfo()
                {
                    Name = "ExternalId",
                    Type = NpgsqlDbType.Varchar,
                    Size = 1024
                },
                new ColumnInfo()
                {
                    Name = "Lock",
                    Type = NpgsqlDbType.Uuid
                },
                new ColumnInfo()
                {
                    Name = "TenantId",
                    Type = NpgsqlDbType.Varchar,
                    Size = 1024
                },
                new ColumnInfo()
                {
                    Name = "Roles",
                    Type = NpgsqlDbType.Text,
                },
                new ColumnInfo()
                {
                    Name = "Extensions",
                    Type = NpgsqlDbType.Text,
                },
                new ColumnInfo()
                {
                    Name = "IsLocked",
                    Type = NpgsqlDbType.Boolean
                },
            });
        }

        /// <summary>
        /// Gets a user by their unique identifier.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="id">The unique identifier of the user.</param>
        /// <returns>The user model or null if not found.</returns>
        public async Task<User> GetUserAsync(NpgsqlConnection connection, Guid id)
        {
            var entity = await SelectByKeyAsync(connection, id).ConfigureAwait(false);
            if (entity == null)
                return null;
            return WorkflowServerUserEntity.GetModel(entity);
        }

        /// <summary>
        /// Gets a user by their email and tenant identifier.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="email">The email of the user.</param>
        /// <param name="tenantId">The tenant identifier, can be null.</param>
        public async Task<User> GetUserByEmailAsync(NpgsqlConnection connection, string email, string tenantId)
        {
            // A null tenant is matched with IS NULL, because "= NULL" matches no row in SQL; so a
            // null tenantId finds only users stored without a tenant.
            var tenantIdFilter = tenantId == null ? "IS NULL" : $"= @tenantId";
            var query = $"SELECT * FROM {ObjectName} WHERE \"Email\" = @email AND \"TenantId\" {tenantIdFilter}";
            var parameters = new List<NpgsqlParameter>()
            {
                new NpgsqlParameter("email", NpgsqlDbType.Varchar) { Value = email }
            };
            // The tenantId parameter is added only when the query text refers to it, keeping
            // parameters and placeholders in step.
            if (tenantId != null)
            {
                parameters.Add(new NpgsqlParameter("tenantId", NpgsqlDbType.Varchar) { Value = tenantId });
            }
            var entities = await SelectAsync(connection, query, parameters.ToArray()).ConfigureAwait(false);
            // If several rows share the e-mail within one tenant, the first returned is taken; the
            // query has no ORDER BY, so which one is not fixed.
            var entity = entities.FirstOrDefault();
            if (entity == null)
                return null;
            return WorkflowServerUserEntity.GetModel(entity);
        }

        /// <summary>
        /// Gets the count of users based on the specified request.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="request">The user request containing filters and parameters.</param>
        /// <returns>The count of users matching the request.</returns>
        public async Task<int> GetUserCountAsync(NpgsqlConnection connection, UserRequest request)
        {
            var (filter, parameters) = BuildFilter(request.Filter);
            var commandText = "SELECT COUNT(*) FROM " + ObjectName + " " + filter;

            // The count runs its own command rather than a base helper, so it opens the connection
            // itself when needed.
            if (connection.State != System.Data.ConnectionState.Open)
                await connection.OpenAsync().ConfigureAwait(false);

            using var command = new NpgsqlCommand(commandText, connection);
            if (parameters.Count > 0)
                command.Parameters.AddRange(parameters.ToArray());

            // PostgreSQL COUNT(*) returns bigint, which arrives boxed as long; it must be unboxed
            // as long before narrowing, since a direct (int) cast of the boxed value throws.
            return (int)(long)await command.ExecuteScalarAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Gets users based on the specified request.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="request">The user request containing filters and parameters.</param>
        /// <returns>An array of user entities matching the request.</returns>
        public Task<WorkflowServerUserEntity[]> GetUsersAsync(NpgsqlConnection connection, UserRequest request)
        {
            var (filter, parameters) = BuildFilter(request.Filter);
            // Without a requested sort, rows are ordered by tenant then name so that paging stays
            // stable across calls.
            var sort = BuildSort(request.Sort) ?? "ORDER BY \"TenantId\", \"Name\"";
            // The filter text starts with its own WHERE or is empty, so it can sit directly after
            // the table name.
            var query = $"SELECT * from {ObjectName} {filter} {sort} LIMIT @PageSize OFFSET @Offset";
            // PageIndex is 1-based: PageSize 20 and PageIndex 3 give Offset 40, rows 41 to 60.
            // PageIndex 0 would give a negative offset, which PostgreSQL rejects.
            parameters.Add(new NpgsqlParameter("Offset", NpgsqlDbType.Integer) { Value = request.PageSize * (request.PageIndex - 1) });
            parameters.Add(new NpgsqlParameter("PageSize", NpgsqlDbType.Integer) { Value = request.PageSize });
            return SelectAsync(connection, query, parameters.ToArray());
        }

        /// <summary>
        /// Gets users based on the specified filter.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="userFilter">The filter used to select users.</param>
        /// <returns>An array of user entities matching the filter.</returns>
        public Task<WorkflowServerUserEntity[]> GetUsersAsync(NpgsqlConnection connection, UserFilter userFilter)
        {
            var (filter, parameters) = BuildFilter(userFilter);
            var query = "SELECT * from " + ObjectName + " " + filter;

            return SelectAsync(connection, query, parameters.ToArray());
        }

        /// <summary>
        /// Updates the user information in the database using optimistic concurrency check with the Lock field.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="user">The user model containing updated information.</param>
        /// <param name="oldLock">The previous lock value.</param>
        /// <param name="transaction">The transaction to be used for the command.</param>
        /// <returns>The number of rows affected.</returns>
        public async Task<int> UpdateUserAsync(NpgsqlConnection connection, User user, Guid oldLock, NpgsqlTransaction transaction = null)
        {
            // The WHERE on the old Lock makes this an optimistic concurrency check: if another
            // writer changed Lock first, no row matches and 0 is returned, so callers must treat 0
            // as a conflict or a missing user. The new Lock value comes from user.Lock.
            var commandText = $"UPDATE {ObjectName} SET \"Name\" = @name, \"Email\" = @email, \"Phone\" = @phone, \"Roles\" = @roles, \"Lock\" = @lock, \"TenantId\" = @tenantId, \"ExternalId\" = @externalId, \"IsLocked\" = @isLocked, \"Extensions\" = @extensions WHERE \"Id\" = @id AND \"Lock\" = @oldLock";

            return await ExecuteCommandNonQueryAsync(connection, commandText, transaction,
                new NpgsqlParameter("name", NpgsqlDbType.Varchar) { Value = user.Name },
                new NpgsqlParameter("email", NpgsqlDbType.Varchar) { Value = (object)user.Email ?? DBNull.Value },
                new NpgsqlParameter("phone", NpgsqlDbType.Varchar) { Value = (object)user.Phone ?? DBNull.Value },
                new NpgsqlParameter("roles", NpgsqlDbType.Varchar) { Value = JsonConvert.SerializeObject(user.Roles) },
                new NpgsqlParameter("id", NpgsqlDbType.Uuid) { Value = user.Id },
                new NpgsqlParameter("lock", NpgsqlDbType.Uuid) { Value = user.Lock },
                new NpgsqlParameter("tenantId", NpgsqlDbType.Varchar) { Value = (object)user.TenantId ?? DBNull.Value },
                new NpgsqlParameter("externalId", NpgsqlDbType.Varchar) { Value = (object)user.ExternalId ?? DBNull.Value },
                new NpgsqlParameter("extensions", NpgsqlDbType.Text) { Value = (object)user.Extensions ?? DBNull.Value },
                new NpgsqlParameter("isLocked", NpgsqlDbType.Boolean) { Value = user.IsLocked },
                new NpgsqlParameter("oldLock", NpgsqlDbType.Uuid) { Value = oldLock })
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes users from the database based on their IDs.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="ids">The array of user IDs to delete.</param>
        /// <returns>The number of rows affected.</returns>
        public async Task<int> DeleteUsersAsync(NpgsqlConnection connection, Guid[] ids)
        {
            // Ids are Guids, so their text form holds only hex digits and dashes and can be
            // written as quoted literals. An empty array yields "IN ()", which PostgreSQL rejects
            // as a syntax error.
            return await ExecuteCommandNonQueryAsync(connection, $"DELETE FROM {ObjectName} WHERE \"Id\" IN ({string.Join(",", ids.Select(x => $"'{x}'"))})").ConfigureAwait(false);
        }

        /// <summary>
        /// Gets all users from the database.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <returns>An array of user models.</returns>
        public async Task<User[]> GetAllAsync(NpgsqlConnection connection)
        {
            return (await SelectAllAsync(connection).ConfigureAwait(false)).Select(x => WorkflowServerUserEntity.GetModel(x)).ToArray();
        }

        private static string BuildSort(ColumnSort sort)
        {
            if (sort == null)
                return null;

            // Any direction other than Asc sorts descending.
            var direction = sort.Direction == SortDirection.Asc ? "ASC" : "DESC";
            // The column name is capitalized to match the quoted, case-sensitive column names, and
            // any double quote is doubled so the name stays one quoted identifier.
            var column = $"\"{sort.Column.CapitalizeFirst()?.Replace("\"", "\"\"")}\"";
            return "ORDER BY " + column + " " + direction;
        }

        private static (string, List<NpgsqlParameter>) BuildFilter(UserFilter filter)
        {
            var parameters = new List<NpgsqlParameter>();
            var queryBuilder = new StringBuilder();

            var isFirst = true;
            // The first condition added gets WHERE and every later one AND, so any mix of filters
            // forms valid SQL; with none, the result is an empty string.
            string GetKeyword()
            {
                if (isFirst)
                {
                    isFirst = false;
                    return "WHERE";
                }
                return "AND";
            }
            if (!string.IsNullOrWhiteSpace(filter.Email))
            {
                // Each field filter is a case-insensitive substring match; the value stays a
                // parameter and is concatenated with the wildcards inside SQL. Any % or _ in the
                // value still acts as a wildcard.
                queryBuilder.Append($" {GetKeyword()} \"Email\" ILIKE '%' || @Email || '%'");
                parameters.Add(new NpgsqlParameter("Email", NpgsqlDbType.Varchar) { Value = filter.Email });
            }
            if (!string.IsNullOrWhiteSpace(filter.Phone))
            {
                queryBuilder.Append($" {GetKeyword()} \"Phone\" ILIKE '%' || @Phone || '%'");
                parameters.Add(new NpgsqlParameter("Phone", NpgsqlDbType.Varchar) { Value = filter.Phone });
            }
            if (!string.IsNullOrWhiteSpace(filter.Name))
            {
                queryBuilder.Append($" {GetKeyword()} \"Name\" ILIKE '%' || @Name || '%'");
                parameters.Add(new NpgsqlParameter("Name", NpgsqlDbType.Varchar) { Value = filter.Name });
            }
            if (!string.IsNullOrWhiteSpace(filter.TenantId))
            {
                queryBuilder.Append($" {GetKeyword()} \"TenantId\" ILIKE '%' || @TenantId || '%'");
                parameters.Add(new NpgsqlParameter("TenantId", NpgsqlDbType.Varchar) { Value = filter.TenantId });
            }
            if (!string.IsNullOrWhiteSpace(filter.Role))
            {
                // Roles is a JSON array stored as text, so a role filter matches any text inside
                // it, including part of another role's name.
                queryBuilder.Append($" {GetKeyword()} \"Roles\" ILIKE '%' || @Role || '%'");
                parameters.Add(new NpgsqlParameter("Role", NpgsqlDbType.Varchar) { Value = filter.Role });
            }

            if (!string.IsNullOrWhiteSpace(filter.Search))
            {
                queryBuilder.Append($" {GetKeyword()}");

                // A search string that parses as a Guid matches the Id exactly instead of a text
                // search over the other columns.
                if (Guid.TryParse(filter.Search, out var id))
                {
                    queryBuilder.Append($" \"Id\" = @SearchId");
                    parameters.Add(new NpgsqlParameter("SearchId", id));
                }
                else
                {
                    // The OR terms are wrapped in parentheses so they bind together under the
                    // preceding WHERE or AND.
                    queryBuilder.Append($" (\"Email\"::text ILIKE '%' || @Search || '%' OR");
                    queryBuilder.Append($" \"Phone\"::text ILIKE '%' || @Search || '%' OR");
                    queryBuilder.Append($" \"Name\"::text ILIKE '%' || @Search || '%' OR");
                    queryBuilder.Append($" \"TenantId\"::text ILIKE '%' || @Search || '%' OR");
                    queryBuilder.Append($" \"Roles\"::text ILIKE '%' || @Search || '%')");
                    parameters.Add(new NpgsqlParameter("Search", filter.Search));
                }

            }


            return (queryBuilder.ToString(), parameters);
        }

        /// <summary>
        /// Creates a new user entity in the database based on the provided form.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="form">The user form model containing the user details.</param>
        /// <param name="transaction">The transaction to be used for the command.</param>
        /// <returns>The created user.</returns>
        public async Task<User> CreateUserAsync(NpgsqlConnection connection, UserEditModel form, NpgsqlTransaction transaction = null)
        {
            var user = new WorkflowServerUserEntity
            {
                Email = form.Email,
                Phone = form.Phone,
                Name = form.Name,
                TenantId = form.TenantId,
                Extensions = form.Extensions,
                Id = form.Id ?? Guid.NewGuid(),
                Lock = Guid.NewGuid(),
                Roles = JsonConvert.SerializeObject(form.Roles ?? new List<string>())
            };

            await InsertAsync(connection, user, transaction).ConfigureAwait(false);
            return WorkflowServerUserEntity.GetModel(user);
        }
    }
}
