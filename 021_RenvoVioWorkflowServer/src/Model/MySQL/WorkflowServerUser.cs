/*
 * Stores and queries server users in a MySQL table through the DbObject base class, converting
 * rows to User models with WorkflowServerUserEntity.GetModel. Guid keys and the Lock token are
 * stored as 16-byte binary from Guid.ToByteArray, and roles are stored as JSON text. List and
 * count queries share BuildFilter and BuildSort, so a count and a page built from the same request
 * filter on the same WHERE clause. Updates use the Lock column as an optimistic concurrency token,
 * and CreateUserAsync issues the first Lock value.
 */
using MySqlConnector;
using Newtonsoft.Json;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.MySQL;
using RenvoVio.WorkflowServer.Model.Entity;
using RenvoVio.WorkflowServer.Model.Users;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace RenvoVio.WorkflowServer.Model.MySQL;

/// <summary>
/// Table object for user rows; the column list set in the constructor is what the base class uses
/// for generic selects and inserts.
/// </summary>
public class WorkflowServerUser : DbObject<WorkflowServerUserEntity>
{
    /// <summary>
    /// Id is the key column and, like Lock, is binary; Roles and Extensions are text, and IsLocked
    /// is a bit column.
    /// </summary>
    public WorkflowServerUser(int commandTimeout) : base("workflowserveruser", commandTimeout)
    {
        DBColumns.AddRange(new[]
        {
            new ColumnInfo {Name = "Id", Type = MySqlDbType.Binary, IsKey = true},
            new ColumnInfo {Name = "Name"},
            new ColumnInfo {Name = "Email"},
            new ColumnInfo {Name = "Phone"},
            new ColumnInfo {Name = "ExternalId"},
            new ColumnInfo {Name = "Lock", Type = MySqlDbType.Binary},
            new ColumnInfo {Name = "TenantId"},
            new ColumnInfo {Name = "Roles", Type = MySqlDbType.Text},
            new ColumnInfo {Name = "Extensions", Type = MySqlDbType.Text},
            new ColumnInfo {Name = "IsLocked", Type = MySqlDbType.Bit}
        });
    }

    /// <summary>
    /// Looks the user up by primary key and returns null when no row exists.
    /// </summary>
    public async Task<User> GetUserAsync(MySqlConnection connection, Guid id)
    {
        var workflowserveruser = await SelectByKeyAsync(connection, id).ConfigureAwait(false);
        if (workflowserveruser == null)
            return null;

        return WorkflowServerUserEntity.GetModel(workflowserveruser);
    }
    public async Task<User> GetUserByEmailAsync(MySqlConnection connection, string email, string tenantId)
    {
        // SQL `= NULL` never matches, so a null tenant is filtered with IS NULL and no tenantId
        // parameter is added.
        var tenantIdFilter = tenantId == null ? "IS NULL" : "= @tenantId";
        var query = $"SELECT * FROM {DbTableName} WHERE `Email` = @email AND `TenantId` {tenantIdFilter}";

        var parameters = new List<MySqlParameter>
        {
            new MySqlParameter("email", MySqlDbType.VarString){ Value = email }
        };

        if (tenantId != null)
        {
            parameters.Add(new MySqlParameter("tenantId", MySqlDbType.VarString) { Value = tenantId });
        }

        // If several rows share the email within the tenant, only the first one returned is used.
        var workflowServerUser =
            (await SelectAsync(connection, query, parameters.ToArray()).ConfigureAwait(false))
            .FirstOrDefault();

        if (workflowServerUser == null)
            return null;

        return WorkflowServerUserEntity.GetModel(workflowServerUser);
    }

    public async Task<int> GetUserCountAsync(MySqlConnection connection, UserRequest request)
    {
        // Uses the same filter as GetUsersAsync but ignores sort and paging, so the result is the
        // total match count.
        var (filter, parameters) = BuildFilter(request.Filter);

        var commandText = "SELECT COUNT(*) FROM " + DbTableName + " " + filter;

        // The command is built directly here, so the connection is opened first if the caller has
        // not done so.
        if (connection.State != ConnectionState.Open)
            await connection.OpenAsync().ConfigureAwait(false);

        using var command = new MySqlCommand(commandText, connection);
        if (parameters.Count > 0)
            command.Parameters.AddRange(parameters.ToArray());

        // COUNT(*) comes back as a wider integer type, so it is converted to int.
        return Convert.ToInt32(await command.ExecuteScalarAsync().ConfigureAwait(false));
    }

    public Task<WorkflowServerUserEntity[]> GetUsersAsync(MySqlConnection connection, UserRequest request)
    {
        var (filter, parameters) = BuildFilter(request.Filter);
        // When the request has no sort, rows are ordered by tenant and then by name so paging
        // stays stable.
        var sort = BuildSort(request.Sort) ?? "ORDER BY `TenantId`, `Name`";
        var query = $"SELECT * from `{DbTableName}` {filter} {sort} LIMIT @Offset, @PageSize";

        // PageIndex is 1-based: PageSize 20 and PageIndex 3 give offset 40, returning rows 41 to
        // 60.
        parameters.Add(new MySqlParameter("Offset", MySqlDbType.Int32) { Value = request.PageSize * (request.PageIndex - 1) });
        parameters.Add(new MySqlParameter("PageSize", MySqlDbType.Int32) { Value = request.PageSize });

        return SelectAsync(connection, query, parameters.ToArray());
    }

    /// <summary>
    /// Unpaged, unsorted variant that returns every row matching the filter.
    /// </summary>
    public Task<WorkflowServerUserEntity[]> GetUsersAsync(MySqlConnection connection, UserFilter userFilter)
    {
        var (filter, parameters) = BuildFilter(userFilter);
        var query = "SELECT * from " + DbTableName + " " + filter;

        return SelectAsync(connection, query, parameters.ToArray());
    }

    /// <summary>
    /// Optimistic concurrency: the row is updated only while its stored Lock still equals oldLock,
    /// and user.Lock becomes the new token. The returned count is 0 when the id is missing or
    /// another writer has changed the lock.
    /// </summary>
    public Task<int> UpdateUserAsync(MySqlConnection connection, User user, Guid oldLock, MySqlTransaction transaction = null)
    {
        var qeury = $"UPDATE {DbTableName} SET `Name` = @name, `Email` = @email," +
            $" `Phone` = @phone, `Roles` = @roles, `Lock` = @lock, `TenantId` = @tenantId," +
            $" `ExternalId` = @externalId, `IsLocked` = @isLocked, " +
            $" `Extensions` = @extensions " +
            $" WHERE `Id` = @id AND `Lock` = @oldLock";

        // Optional fields map null to DBNull.Value so they are written as SQL NULL, and roles are
        // serialized to JSON as in CreateUserAsync.
        return ExecuteCommandNonQueryAsync(connection, qeury, transaction, new[]
        {
            new MySqlParameter("name", MySqlDbType.VarString) { Value = user.Name },
            new MySqlParameter("email", MySqlDbType.VarString) { Value = (object)user.Email ?? DBNull.Value },
            new MySqlParameter("phone", MySqlDbType.VarString) { Value = (object)user.Phone ?? DBNull.Value },
            new MySqlParameter("roles", MySqlDbType.VarString) { Value = JsonConvert.SerializeObject(user.Roles) },
            new MySqlParameter("id", MySqlDbType.Binary) { Value = user.Id.ToByteArray() },
            new MySqlParameter("lock", MySqlDbType.Binary) { Value = user.Lock.ToByteArray() },
            new MySqlParameter("tenantId", MySqlDbType.VarString) { Value = (object)user.TenantId ?? DBNull.Value },
            new MySqlParameter("externalId", MySqlDbType.VarString) { Value = (object)user.ExternalId ?? DBNull.Value },
            new MySqlParameter("extensions", MySqlDbType.Text) { Value = (object)user.Extensions ?? DBNull.Value },
            new MySqlParameter("isLocked", MySqlDbType.Bit) { Value = user.IsLocked },
            new MySqlParameter("oldLock", MySqlDbType.Binary) { Value = oldLock.ToByteArray() }
        });
    }

    public Task<int> DeleteUsersAsync(MySqlConnection connection, Guid[] ids)
    {
        // Each id is turned into a UUID_TO_BIN literal from the 32 hex digits of Guid.ToByteArray
        // with the dashes removed, which gives the same 16 bytes that the other methods store and
        // bind.
        var query = $"DELETE FROM {DbTableName} WHERE `Id` IN ({string.Join(",",
            ids.Select(x => $"UUID_TO_BIN('{BitConverter.ToString(x.ToByteArray()).Replace("-", string.Empty)}')"))})";
        return ExecuteCommandNonQueryAsync(connection, query);
    }

    /// <summary>
    /// Loads the whole table and converts every row to a User model.
    /// </summary>
    public async Task<User[]> GetAllAsync(MySqlConnection connection)
    {
        var users =
            await SelectAllAsync(connection).ConfigureAwait(false);
        return users
            .Select(WorkflowServerUserEntity.GetModel)
            .ToArray();
    }
    /// <summary>
    /// Returns null when there is no sort so the caller can apply its default. For column "name"
    /// with Asc the result is ORDER BY `Name` ASC; any other direction gives DESC.
    /// </summary>
    private static string BuildSort(ColumnSort sort)
    {
        if (sort == null)
            return null;

        var order = sort.Direction == SortDirection.Asc ? "ASC" : "DESC";
        // Backticks in the column name are doubled so the name stays inside one quoted identifier.
        var field = "`" + sort.Column.CapitalizeFirst().Replace("`", "``") + "`";

        return "ORDER BY " + field + " " + order;
    }

    /// <summary>
    /// Builds a WHERE clause and its parameters from the non-blank filter fields, each matched as a
    /// substring with LIKE. With Email and Name set, the result is " WHERE `Email` LIKE … AND
    /// `Name` LIKE …". An empty filter gives an empty string and no parameters, so callers query
    /// the whole table.
    /// </summary>
    private static (string Filter, List<MySqlParameter> Parameters) BuildFilter(UserFilter filter)
    {
        var parameters = new List<MySqlParameter>();
        var builder = new StringBuilder();

        bool isFirst = true;
        // Emits WHERE for the first clause and AND for each later one, tracking this through the
        // captured isFirst flag.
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
            builder.Append($" {GetKeyword()} `Email` LIKE CONCAT('%', @Email, '%')");
            parameters.Add(new MySqlParameter("Email", MySqlDbType.VarString){Value = filter.Email });
        }

        if (!string.IsNullOrWhiteSpace(filter.Phone))
        {
            builder.Append($" {GetKeyword()} `Phone` LIKE CONCAT('%', @Phone, '%')");
            parameters.Add(new MySqlParameter("Phone", MySqlDbType.VarString){Value = filter.Phone });
        }

        if (!string.IsNullOrWhiteSpace(filter.Name))
        {
            builder.Append($" {GetKeyword()} `Name` LIKE CONCAT('%', @Name, '%')");
            parameters.Add(new MySqlParameter("Name", MySqlDbType.VarString){Value = filter.Name });
        }

        if (!string.IsNullOrWhiteSpace(filter.TenantId))
        {
            builder.Append($" {GetKeyword()} `TenantId` LIKE CONCAT('%', @TenantId, '%')");
            parameters.Add(new MySqlParameter("TenantId", MySqlDbType.VarString){ Value = filter.TenantId });
        }

        if (!string.IsNullOrWhiteSpace(filter.Role))
        {
            // Roles hold JSON text, so a role matches any serialized roles string that contains it
            // as a substring.
            builder.Append($" {GetKeyword()} `Roles` LIKE CONCAT('%', @Role, '%')");
            parameters.Add(new MySqlParameter("Role", MySqlDbType.VarString){ Value = filter.Role });
        }

        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            builder.Append($" {GetKeyword()}");
            // A search string that parses as a Guid matches only the exact Id; any other string is
            // matched against five columns.
            if (Guid.TryParse(filter.Search, out var guid))
            {
                builder.Append(" `Id` = @SearchId");
                parameters.Add(new MySqlParameter("SearchId", guid.ToByteArray()));
            }
            else
            {
                // The OR group is wrapped in parentheses so it combines correctly with the AND of
                // the earlier clauses.
                builder.Append(" (`Email` LIKE CONCAT('%', @Search, '%') OR");
                builder.Append(" `Phone` LIKE CONCAT('%', @Search, '%') OR");
                builder.Append(" `Name` LIKE CONCAT('%', @Search, '%') OR");
                builder.Append(" `TenantId` LIKE CONCAT('%', @Search, '%') OR");
                builder.Append(" `Roles` LIKE CONCAT('%', @Search, '%'))");

                parameters.Add(new MySqlParameter("Search", filter.Search));
            }
        }

        return (builder.ToString(), parameters);
    }

    /// <summary>
    /// Inserts a new user, taking Id from the form or generating one. Each new row gets a fresh
    /// Lock token, and null roles are stored as an empty JSON list.
    /// </summary>
    public async Task<User> CreateUserAsync(MySqlConnection connection, UserEditModel form, MySqlTransaction transaction = null)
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
        // The model is built from the entity that was just inserted, so no read back from the
        // database is done.
        return WorkflowServerUserEntity.GetModel(user);
    }
}
