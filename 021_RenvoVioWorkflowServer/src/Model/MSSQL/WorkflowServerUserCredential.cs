/*
 * Reads and writes the WorkflowServerUserCredential table, where each row is one login for a user,
 * linked to it by UserId and scoped by TenantId. Lookups by login return the first matching row.
 * FillCredentialsAsync attaches the credentials of many users to their User models using a single
 * query.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.WorkflowServer.Model.Entity;
using RenvoVio.WorkflowServer.OpenIddict;

namespace RenvoVio.WorkflowServer.Model.MSSQL
{
    public class WorkflowServerUserCredential : DbObject<WorkflowServerUserCredentialEntity>
    {
        public WorkflowServerUserCredential(string schemaName, int commandTimeout) : base(
            schemaName,
            "WorkflowServerUserCredential",
            commandTimeout)
        {
            // AuthType is stored as a tinyint, so the AuthTypes enum is cast to byte wherever it
            // becomes a parameter.
            DBColumns.AddRange(new[]
            {
                new ColumnInfo {Name = "Id", Type = SqlDbType.UniqueIdentifier, IsKey = true},
                new ColumnInfo {Name = "UserId", Type = SqlDbType.UniqueIdentifier},
                new ColumnInfo {Name = "Login", Type = SqlDbType.NVarChar, Size = 256},
                new ColumnInfo {Name = "AuthType", Type = SqlDbType.TinyInt},
                new ColumnInfo {Name = "PasswordSalt", Type = SqlDbType.NVarChar, Size = 128},
                new ColumnInfo {Name = "PasswordHash", Type = SqlDbType.NVarChar, Size = 128},
                new ColumnInfo {Name = "ExternalProviderName", Type = SqlDbType.NVarChar, Size = 256},
                new ColumnInfo {Name = "TenantId", Type = SqlDbType.NVarChar, Size = 1024}
            });
        }

        public async Task<WorkflowServerUserCredentialEntity> GetCredentialByLoginAsync(SqlConnection connection,
            string login,
            string tenantId, AuthTypes? authType = null)
        {
            // As in the user lookup, a null tenant is matched with IS NULL and its parameter is
            // omitted.
            var tenantCondition = tenantId == null ? "IS NULL" : $"= @tenantId";
            // Without an authType, the login matches credentials of any type, and the first row
            // returned wins.
            var authTypeCondition = authType == null ? string.Empty : "AND [AuthType] = @authType";
            var commandText =
                $"SELECT * FROM {ObjectName} WHERE [Login] = @login {authTypeCondition} AND [TenantId] {tenantCondition}";

            var parameters = new List<SqlParameter> {new SqlParameter("login", SqlDbType.NVarChar) {Value = login}};
            if (authType != null)
                parameters.Add(new SqlParameter("authType", SqlDbType.TinyInt) {Value = (byte) authType.Value});

            if (tenantId != null)
                parameters.Add(new SqlParameter("tenantId", SqlDbType.NVarChar) {Value = tenantId});

            return (await SelectAsync(connection, commandText, parameters.ToArray()).ConfigureAwait(false))
                .FirstOrDefault();
        }

        public async Task<WorkflowServerUserCredentialEntity> GetExternalCredentialByLoginAsync(SqlConnection connection,
            string login,
            string externalProviderName,
            string tenantId)
        {
            var tenantCondition = tenantId == null ? "IS NULL" : $"= @tenantId";
            // AuthType is fixed to External and the provider name is also required, so logins from
            // different providers are kept apart.
            var commandText =
                $"SELECT * FROM {ObjectName} WHERE [AuthType] = @authType AND [ExternalProviderName] = @externalProvider AND [Login] = @login AND [TenantId] {tenantCondition}";

            var parameters = new List<SqlParameter>
            {
                new SqlParameter("authType", SqlDbType.TinyInt) {Value = (byte) AuthTypes.External},
                new SqlParameter("externalProvider", SqlDbType.NVarChar) {Value = externalProviderName},
                new SqlParameter("login", SqlDbType.NVarChar) {Value = login}
            };

            if (tenantId != null)
                parameters.Add(new SqlParameter("tenantId", SqlDbType.NVarChar) {Value = tenantId});

            return (await SelectAsync(connection,
                    commandText , parameters.ToArray())
                .ConfigureAwait(false)).FirstOrDefault();
        }

        public async Task<WorkflowServerUserCredentialEntity[]> GetCredentialsByUserIdAsync(SqlConnection connection,
            Guid userId)
        {
            var commandText =
                $"SELECT * FROM {ObjectName} WHERE [UserId] = @userId";

            return await SelectAsync(connection,
                commandText, new SqlParameter("userId", SqlDbType.UniqueIdentifier) {Value = userId}).ConfigureAwait(false);
        }

        public async Task<int> UpdateLoginAsync(SqlConnection connection, Credential credential,
            SqlTransaction transaction = null)
        {
            // Changes only the login text, with no lock check. Returns the affected row count,
            // which is 0 when the Id is unknown.
            var commandText =
                $"UPDATE {ObjectName} SET [Login] = @login  WHERE [Id] = @id";
            return await ExecuteCommandNonQueryAsync(connection, commandText, transaction,
                    new SqlParameter("login", SqlDbType.NVarChar) {Value = credential.Login},
                    new SqlParameter("id", SqlDbType.UniqueIdentifier) {Value = credential.Id})
                .ConfigureAwait(false);
        }


        public Task<WorkflowServerUserCredentialEntity[]> LoadCredentialsAsync(SqlConnection connection, Guid userId)
        {
            // Wraps the single id in a list so both overloads share one query.
            return LoadCredentialsAsync(connection, new List<Guid> {userId});
        }

        public Task<WorkflowServerUserCredentialEntity[]> LoadCredentialsAsync(SqlConnection connection,
            IEnumerable<Guid> usersIds)
        {
            var commandText =
                $"SELECT * FROM {ObjectName} WHERE [UserId] IN ({string.Join(",", usersIds.Select(x => $"'{x}'"))})";

            return SelectAsync(connection, commandText);
        }

        public async Task FillCredentialsAsync(SqlConnection connection, User[] usermodels)
        {
            // An empty array returns before any query is built.
            if (usermodels.Length == 0)
                return;

            var credentials = await LoadCredentialsAsync(connection, usermodels.Select(x => x.Id)).ConfigureAwait(false);

            // Credentials are grouped by UserId, and each group is matched to the user model with
            // that Id. Each credential is then passed to AddCredential; users without credentials
            // are not touched by this loop.
            foreach (var userCredentials in credentials.GroupBy(c => c.UserId))
            {
                var user = usermodels.FirstOrDefault(u => u.Id == userCredentials.Key);

                foreach (var credential in userCredentials)
                {
                    WorkflowServerUserCredentialEntity.AddCredential(user, credential);
                }
            }
        }
    }
}
