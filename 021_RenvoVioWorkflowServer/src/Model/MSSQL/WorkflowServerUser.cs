/*
 * Maps the WorkflowServerUser SQL Server table and converts its rows to User models and back.
 * Reads go through the inherited select helpers using hand-built T-SQL. BuildFilter and BuildSort
 * assemble the WHERE and ORDER BY text that the count query and the paging query share, so a count
 * and a page built from the same UserFilter cover the same rows. Writes rely on a Lock GUID:
 * CreateUserAsync issues a fresh one, and UpdateUserAsync changes a row only while its Lock still
 * equals the value the caller read.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.WorkflowServer.Model.Users;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System;
using RenvoVio.WorkflowServer.Model.Entity;

namespace RenvoVio.WorkflowServer.Model.MSSQL
{
    public class WorkflowServerUser : DbObject<WorkflowServerUserEntity>
    {
        public WorkflowServerUser(string schemaName, int commandTimeout) : base(schemaName, "WorkflowServerUser",
            commandTimeout)
        {
            // Column list for the table. A Size of -1 on Roles and Extensions is the SqlClient
            // convention for nvarchar(max), and Roles holds the role list as JSON text.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo {Name = "Id", Type = SqlDbType.UniqueIdentifier, IsKey = true},
                new ColumnInfo {Name = "Name", Type = SqlDbType.NVarChar, Size = 256},
                new ColumnInfo {Name = "Email", Type = SqlDbType.NVarChar, Size = 256},
                new ColumnInfo {Name = "Phone", Type = SqlDbType.NVarChar, Size = 256},
                new ColumnInfo {Name = "ExternalId", Type = SqlDbType.NVarChar, Size = 1024},
                new ColumnInfo {Name = "Lock", Type = SqlDbType.UniqueIdentifier},
                new ColumnInfo {Name = "TenantId", Type = SqlDbType.NVarChar, Size = 1024},
                new ColumnInfo {Name = "Roles", Type = SqlDbType.NVarChar, Size = -1},
                new ColumnInfo {Name = "Extensions", Type = SqlDbType.NVarChar, Size = -1},
                new ColumnInfo {Name = "IsLocked", Type = SqlDbType.Bit}
            });
        }


        public async Task<User> GetUserAsync(SqlConnection connection, Guid id)
        {
            // Looks up the row by the Id key column and returns null when none exists, instead of
            // passing a null entity to GetModel.
            var entity = await SelectByKeyAsync(connection, id).ConfigureAwait(false);
            if (entity == null) return null;

            return WorkflowServerUserEntity.GetModel(entity);
        }

        public async Task<User> GetUserByEmailAsync(SqlConnection connection, string email, string tenantId)
        {
            // A null tenant must be matched with IS NULL, because '= NULL' is never true in SQL.
            // In that case the tenantId parameter is left out, since the command text no longer
            // references it.
            var condition = tenantId == null ? "IS NULL" : $"= @tenantId";
            var commandText = $"SELECT * FROM {ObjectName} WHERE [Email] = @email AND [TenantId] {condition}";
            var parameters = new List<SqlParameter> {new SqlParameter("email", SqlDbType.NVarChar) {Value = email}};
            if (tenantId != null)
                parameters.Add(new SqlParameter("tenantId", SqlDbType.NVarChar) {Value = tenantId});

            // Email is matched exactly; if several rows match, only the first row returned is
            // used.
            var entity = (await SelectAsync(connection, commandText, parameters.ToArray())
                    .ConfigureAwait(false))
                .FirstOrDefault();
            if (entity == null) return null;

            return WorkflowServerUserEntity.GetModel(entity);
        }

        public async Task<int> GetUserCountAsync(SqlConnection connection, UserRequest request)
        {
            // Uses the same filter builder as the paged GetUsersAsync, so the count equals the
            // total number of rows that paging walks through. No sort is applied because COUNT
            // does not depend on order.
            var (filterString, parameters) = BuildFilter(request.Filter);
            var commandText = "SELECT COUNT(*) FROM " + ObjectName + " " + filterString;

            // The connection is opened here only when needed, because this method runs its own
            // command instead of going through the inherited helpers.
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync().ConfigureAwait(false);
            }

            using var command = connection.CreateCommand();
            command.CommandText = commandText;
            if (parameters.Count > 0)
            {
                command.Parameters.AddRange(parameters.ToArray());
            }

            // COUNT(*) returns an int in SQL Server, so the scalar can be unboxed directly.
            return (int) await command.ExecuteScalarAsync().ConfigureAwait(false);
        }

        public Task<WorkflowServerUserEntity[]> GetUsersAsync(SqlConnection connection, UserRequest request)
        {
            var (filterString, parameters) = BuildFilter(request.Filter);
            // OFFSET/FETCH is valid only after an ORDER BY, so tenant-then-name order is used when
            // the request has no sort.
            var sortString = BuildSort(request.Sort) ?? "ORDER BY [TenantId], [Name]";

            // PageIndex is 1-based: with PageIndex 3 and PageSize 20 the offset is 20 * (3 - 1) =
            // 40, so rows 41 to 60 are returned.
            var commandText = $"SELECT * from {ObjectName} {filterString} {sortString} " +
                              $"OFFSET @PageSize * (@PageIndex - 1) ROWS " +
                              $"FETCH NEXT @PageSize ROWS ONLY";

            // Appended after the filter parameters, so one list carries both the filter values and
            // the paging values referenced in the text.
            parameters.Add(new SqlParameter("PageIndex", SqlDbType.Int) {Value = request.PageIndex});
            parameters.Add(new SqlParameter("PageSize", SqlDbType.Int) {Value = request.PageSize});

            return SelectAsync(connection, commandText, parameters.ToArray());
        }
        
        /// <summary>
        /// Variant without paging or sorting that returns every matching row as a raw entity.
        /// </summary>
        public Task<WorkflowServerUserEntity[]> GetUsersAsync(SqlConnection connection, UserFilter userFilter)
        {
            var (filterString, parameters) = BuildFilter(userFilter);

            var commandText = "SELECT * from " + ObjectName + " " + filterString;

            return SelectAsync(connection, commandText, parameters.ToArray());
        }

        /// <summary>
        /// Returns the number of affected rows. A result of 0 means the Id is absent or the row's
        /// Lock no longer equals oldLock, i.e. the row changed after the caller read it. The caller
        /// supplies the new Lock in user.Lock.
        /// </summary>
        public async Task<int> UpdateUserAsync(SqlConnection connection, User user, Guid oldLock, SqlTransaction transaction = null)
        {
            var commandText = $"UPDATE {ObjectName} SET "+
                "[Name] = @name, [Email] = @email, [Phone] = @phone, [Roles] = @roles, [Lock] = @lock, [TenantId] = @tenantId, [ExternalId] = @externalId, [IsLocked] = @isLocked, [Extensions] = @extensions " +
                "WHERE [Id] = @id AND [Lock] = @oldLock";
            return await ExecuteCommandNonQueryAsync(connection, commandText, transaction,
                new SqlParameter("name", SqlDbType.NVarChar) {Value = user.Name},
                new SqlParameter("email", SqlDbType.NVarChar) {Value = (object)user.Email ?? DBNull.Value},
                new SqlParameter("phone", SqlDbType.NVarChar) {Value = (object)user.Phone ?? DBNull.Value},
                new SqlParameter("roles", SqlDbType.NVarChar) {Value = JsonConvert.SerializeObject(user.Roles)},
                new SqlParameter("id", SqlDbType.UniqueIdentifier) {Value = user.Id},
                new SqlParameter("lock", SqlDbType.UniqueIdentifier) {Value = user.Lock},
                new SqlParameter("tenantId", SqlDbType.NVarChar) {Value = (object)user.TenantId ?? DBNull.Value},
                new SqlParameter("externalId", SqlDbType.NVarChar) {Value = (object)user.ExternalId ?? DBNull.Value},
                new SqlParameter("extensions", SqlDbType.NVarChar) {Value = (object)user.Extensions ?? DBNull.Value},
                new SqlParameter("isLocked", SqlDbType.Bit) {Value = user.IsLocked},
                new SqlParameter("oldLock", SqlDbType.UniqueIdentifier) {Value = oldLock}
            ).ConfigureAwait(false);
        }

        public async Task<int> DeleteUsersAsync(SqlConnection connection, Guid[] ids)
        {
            // Each GUID is formatted as a quoted literal, so two ids give IN ('id1','id2'); the
            // method returns the number of deleted rows.
            return await ExecuteCommandNonQueryAsync(connection,
                    $"DELETE FROM {ObjectName} WHERE [Id] IN ({string.Join(",", ids.Select(x => $"'{x}'"))})")
                .ConfigureAwait(false);
        }

        public async Task<User[]> GetAllAsync(SqlConnection connection)
        {
            var entities = await SelectAllAsync(connection).ConfigureAwait(false);
            // Converts every row with GetModel; an empty table gives an empty array.
            return entities.Select(WorkflowServerUserEntity.GetModel).ToArray();
        }

        private static string BuildSort(ColumnSort sort)
        {
            // Null tells GetUsersAsync to fall back to its default order.
            if (sort == null) return null;

            // Any direction other than Asc sorts descending.
            var order = sort.Direction == SortDirection.Asc ? "ASC" : "DESC";
            // The first letter is capitalised to match the column names, and each ']' is doubled
            // so the name stays inside the bracketed identifier. For example, column 'email'
            // sorted ascending gives 'ORDER BY [Email] ASC'.
            var name = "[" + sort.Column.CapitalizeFirst()?.Replace("]", "]]") + "]";
            return $"ORDER BY {name} {order}";
        }

        private static (string filter, List<SqlParameter> parameters) BuildFilter(UserFilter filter)
        {
            var parameters = new List<SqlParameter>();
            var sqlFilter = new StringBuilder();

            var isFirst = true;

            // Returns WHERE for the first condition appended and AND for every later one, so the
            // conditions combine correctly in any mix.
            string GetKeyword()
            {
                if (isFirst)
                {
                    isFirst = false;
                    return "WHERE";
                }

                return "AND";
            }

            // Each non-blank field adds a substring match. With only Email and Role set, the text
            // is ' WHERE [Email] LIKE ... AND [Roles] LIKE ...'. With no field set, the text is
            // empty and every row matches.
            if (!string.IsNullOrWhiteSpace(filter.Email))
            {
                sqlFilter.Append($" {GetKeyword()} [Email] LIKE '%' + @Email + '%'");
                parameters.Add(new SqlParameter("Email", SqlDbType.NVarChar) {Value = filter.Email});
            }

            if (!string.IsNullOrWhiteSpace(filter.Phone))
            {
                sqlFilter.Append($" {GetKeyword()} [Phone] LIKE '%' + @Phone + '%'");
                parameters.Add(new SqlParameter("Phone", SqlDbType.NVarChar) {Value = filter.Phone});
            }

            if (!string.IsNullOrWhiteSpace(filter.Name))
            {
                sqlFilter.Append($" {GetKeyword()} [Name] LIKE '%' + @Name + '%'");
                parameters.Add(new SqlParameter("Name", SqlDbType.NVarChar) {Value = filter.Name});
            }

            if (!string.IsNullOrWhiteSpace(filter.TenantId))
            {
                sqlFilter.Append($" {GetKeyword()} [TenantId] LIKE '%' + @TenantId + '%'");
                parameters.Add(new SqlParameter("TenantId", SqlDbType.NVarChar) {Value = filter.TenantId});
            }
            
            if (!string.IsNullOrWhiteSpace(filter.Role))
            {
                sqlFilter.Append($" {GetKeyword()} [Roles] LIKE '%' + @Role + '%'");
                parameters.Add(new SqlParameter("Role", SqlDbType.NVarChar) {Value = filter.Role});
            }

            if (!string.IsNullOrWhiteSpace(filter.Search))
            {
                sqlFilter.Append($" {GetKeyword()}");

                // A search text that parses as a GUID becomes an exact Id lookup instead of a text
                // search.
                if (Guid.TryParse(filter.Search, out var parsedGuid))
                {
                    sqlFilter.Append(" [Id] = @SearchId");
                    parameters.Add(new SqlParameter("SearchId", parsedGuid));
                }
                else
                {
                    // The OR alternatives are wrapped in parentheses so they bind together and
                    // still join the other conditions through AND.
                    sqlFilter.Append(" (CAST([Email] as nvarchar(1024)) LIKE '%' + @Search + '%' OR");
                    sqlFilter.Append(" CAST([Phone] as nvarchar(1024)) LIKE '%' + @Search + '%' OR");
                    sqlFilter.Append(" CAST([Name] as nvarchar(1024)) LIKE '%' + @Search + '%' OR");
                    sqlFilter.Append(" CAST([TenantId] as nvarchar(1024)) LIKE '%' + @Search + '%' OR");
                    sqlFilter.Append(" CAST([Roles] as nvarchar(1024)) LIKE '%' + @Search + '%')");
                    parameters.Add(new SqlParameter("Search", filter.Search));
                }
            }

            return (sqlFilter.ToString(), parameters);
        }

        public async Task<User> CreateUserAsync(SqlConnection connection, UserEditModel form, SqlTransaction transaction = null)
        {
            // Id comes from the form when one is given, otherwise from a new GUID. A fresh Lock
            // starts the concurrency check that UpdateUserAsync relies on.
            var user = new WorkflowServerUserEntity
            {
                Id = form.Id ?? Guid.NewGuid(),
                Lock = Guid.NewGuid(),
                Email = form.Email,
                Phone = form.Phone,
                Name = form.Name,
                Roles = JsonConvert.SerializeObject(form.Roles ?? new List<string>()),
                TenantId = form.TenantId,
                Extensions = form.Extensions
            };

            await InsertAsync(connection, user, transaction).ConfigureAwait(false);
            // The model is built from the entity just inserted, not reloaded from the database.
            return WorkflowServerUserEntity.GetModel(user);
        }
    }
}
