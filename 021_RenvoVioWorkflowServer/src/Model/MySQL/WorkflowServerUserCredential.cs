/*
 * Stores and queries user login credentials in a MySQL table through the DbObject base class.
 * Lookups by login are scoped to a tenant, where a null tenant means rows whose TenantId IS NULL,
 * and they can also be narrowed by authentication type or by external provider.
 * FillCredentialsAsync loads the credentials of many users in one IN query and attaches them to
 * the matching User models.
 */
using MySqlConnector;
using RenvoVio.Workflow.MySQL;
using RenvoVio.WorkflowServer.Model.Entity;
using RenvoVio.WorkflowServer.OpenIddict;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RenvoVio.WorkflowServer.Model.MySQL;

/// <summary>
/// Table object for credential rows, keyed by a binary Id and linked to a user by the binary
/// UserId.
/// </summary>
public class WorkflowServerUserCredential : DbObject<WorkflowServerUserCredentialEntity>
{
    public WorkflowServerUserCredential(int commandTimeout) : base("workflowserverusercredential", commandTimeout)
    {
        // AuthType is stored as a byte, and the salt and hash columns are limited to 128
        // characters.
        DBColumns.AddRange(new[]
        {
            new ColumnInfo {Name = "Id", Type = MySqlDbType.Binary, IsKey = true},
            new ColumnInfo {Name = "UserId", Type = MySqlDbType.Binary},
            new ColumnInfo {Name = "Login"},
            new ColumnInfo {Name = "AuthType", Type = MySqlDbType.Byte},
            new ColumnInfo {Name = "PasswordSalt", Type = MySqlDbType.VarChar, Size = 128},
            new ColumnInfo {Name = "PasswordHash", Type = MySqlDbType.VarChar, Size = 128},
            new ColumnInfo {Name = "ExternalProviderName"},
            new ColumnInfo {Name = "TenantId"}
        });
    }

    /// <summary>
    /// Finds a credential by login within the tenant and, when authType is given, also by type; it
    /// returns null when nothing matches.
    /// </summary>
    public async Task<WorkflowServerUserCredentialEntity> GetCredentialByLoginAsync(MySqlConnection connection, string login, string tenantId, AuthTypes? authType = null)
    {
        var tenantIdFilter = tenantId == null ? "IS NULL" : "= @tenantId";
        var authTypeFilter = authType.HasValue
            ? "AND `AuthType` = @authType"
            : string.Empty;

        var query = $"SELECT * FROM {DbTableName} WHERE `Login` = @login {authTypeFilter} AND `TenantId` { tenantIdFilter }";

        var parameters = new List<MySqlParameter>
            {
                new MySqlParameter("login", MySqlDbType.VarString) { Value = login}
            };
        if (authType.HasValue)
            parameters.Add(new MySqlParameter("authType", MySqlDbType.Byte) { Value = (sbyte)authType.Value });
        if (tenantId != null)
            parameters.Add(new MySqlParameter("tenantId", MySqlDbType.VarString) { Value = tenantId });

        // Only the first matching row is returned.
        var credential =
            (await SelectAsync(connection, query, parameters.ToArray()).ConfigureAwait(false))
            .FirstOrDefault();

        return credential;
    }

    /// <summary>
    /// Finds a credential whose AuthType is always External, for the named provider, login and
    /// tenant.
    /// </summary>
    public async Task<WorkflowServerUserCredentialEntity> GetExternalCredentialByLoginAsync(MySqlConnection connection, string login, string externalProviderName, string tenantId)
    {
        var tenantIdFilter = tenantId == null ? "IS NULL" : "= @tenantId";

        var query =
            $"SELECT * FROM {DbTableName} WHERE " +
            $"`AuthType` = @authType AND " +
            $"`ExternalProviderName` = @externalProvider AND " +
            $"`Login` = @login AND " +
            $"`TenantId` { tenantIdFilter }";

        var parameters = new List<MySqlParameter>
            {
                new MySqlParameter("authType", MySqlDbType.Byte) {Value = (sbyte)AuthTypes.External},
                new MySqlParameter("externalProvider", MySqlDbType.VarString) {Value = externalProviderName},
                new MySqlParameter("login", MySqlDbType.VarString) { Value = login}
            };

        if (tenantId != null)
            parameters.Add(new MySqlParameter("tenantId", MySqlDbType.VarString) { Value = tenantId });

        var credential =
            (await SelectAsync(connection, query, parameters.ToArray()).ConfigureAwait(false))
            .FirstOrDefault();

        return credential;
    }

    public async Task<WorkflowServerUserCredentialEntity[]> GetCredentialsByUserIdAsync(MySqlConnection connection, Guid userId)
    {
        var query = $"SELECT * FROM {DbTableName} WHERE `UserId` = @userId";

        return await SelectAsync(connection, query, new MySqlParameter("userId", MySqlDbType.Binary){ Value = userId.ToByteArray() })
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Changes only the Login of the credential with this Id; no other column or concurrency check
    /// is involved.
    /// </summary>
    public Task<int> UpdateLoginAsync(MySqlConnection connection, Credential credential, MySqlTransaction transaction = null)
    {
        var query = $"UPDATE {DbTableName} SET `Login` = @login " +
            $" WHERE `Id` = @id";

        return ExecuteCommandNonQueryAsync(connection, query, transaction,
            new MySqlParameter("login", MySqlDbType.VarString){ Value = credential.Login },
            new MySqlParameter("id", MySqlDbType.Binary){ Value = credential.Id.ToByteArray() });
    }

    /// <summary>
    /// Single-user overload that wraps the id in a list.
    /// </summary>
    public Task<WorkflowServerUserCredentialEntity[]> LoadCredentialsAsync(MySqlConnection connection, Guid userId) => LoadCredentialsAsync(connection, new List<Guid> { userId });

    public Task<WorkflowServerUserCredentialEntity[]> LoadCredentialsAsync(MySqlConnection connection, IEnumerable<Guid> usersIds)
    {
        var ids = usersIds.ToList();
        // An empty list returns at once, which avoids building an empty IN () clause and skips the
        // database call.
        if (ids.Count == 0)
            return Task.FromResult(Array.Empty<WorkflowServerUserCredentialEntity>());

        // Ids are written as UUID_TO_BIN hex literals in the same way as in the user table's
        // delete.
        var query = $"SELECT * FROM {DbTableName} WHERE `UserId` IN ({string.Join(",", ids.Select(x => $"UUID_TO_BIN('{BitConverter.ToString(x.ToByteArray()).Replace("-", string.Empty)}')"))})";
        return SelectAsync(connection, query);
    }
    /// <summary>
    /// Loads every credential for all the given users in one query, groups them by UserId, and adds
    /// each group to its user through AddCredential.
    /// </summary>
    public async Task FillCredentialsAsync(MySqlConnection connection, User[] usermodels)
    {
        var groups =
            (await LoadCredentialsAsync(connection, usermodels.Select(x => x.Id)
                .ToList())
                .ConfigureAwait(false))
            .GroupBy(c => c.UserId);

        foreach (var group in groups)
        {
            // If usermodels holds the same id more than once, only the first of those users
            // receives the credentials.
            var user = usermodels.FirstOrDefault(u => u.Id == group.Key);
            foreach (var c in group)
                WorkflowServerUserCredentialEntity.AddCredential(user, c);
        }
    }
}
