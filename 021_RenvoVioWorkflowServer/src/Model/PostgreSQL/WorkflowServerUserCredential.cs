using NpgsqlTypes;
using RenvoVio.Workflow.PostgreSQL;
using RenvoVio.WorkflowServer.Model.Entity;
using RenvoVio.WorkflowServer.Model.Users;
using RenvoVio.WorkflowServer.OpenIddict;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Npgsql;

namespace RenvoVio.WorkflowServer.Model.PostgreSQL
{
    /// <summary>
    /// Represents a user credential in the database.
    /// </summary>
    public class WorkflowServerUserCredential : DbObject<WorkflowServerUserCredentialEntity>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WorkflowServerUserCredential"/> class.
        /// </summary>
        /// <param name="schemaName">The name of the schema.</param>
        /// <param name="commandTimeout">The command execution timeout.</param>
        public WorkflowServerUserCredential(string schemaName, int commandTimeout)
            : base(schemaName, "WorkflowServerUserCredential", commandTimeout)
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
                    Name = "UserId",
                    Type = NpgsqlDbType.Uuid
                },
                new ColumnInfo()
                {
                    Name = "Login",
                    Type = NpgsqlDbType.Varchar,
                    Size = 256
                },
                new ColumnInfo()
                {
                    Name = "AuthType",
                    Type = NpgsqlDbType.Smallint
                },
                new ColumnInfo()
                {
                    Name = "PasswordSalt",
                    Type = NpgsqlDbType.Varchar,
                    Size = 128
                },
                new ColumnInfo()
                {
                    Name = "PasswordHash",
                    Type = NpgsqlDbType.Varchar,
                    Size = 128
                },
                new ColumnInfo()
                {
                    Name = "ExternalProviderName",
                    Type = NpgsqlDbType.Varchar,
                    Size = 256
                },
                new ColumnInfo()
                {
                    Name = "TenantId",
                    Type = NpgsqlDbType.Varchar,
                    Size = 1024
                },
            });
        }

        /// <summary>
        /// Gets a user credential by login, tenant identifier, and optional authentication type.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="login">The login of the user.</param>
        /// <param name="tenantId">The tenant identifier.</param>
        /// <param name="authType">Optional authentication type.</param>
        /// <returns>The user credential entity.</returns>
        public async Task<WorkflowServerUserCredentialEntity> GetCredentialByLoginAsync(NpgsqlConnection connection, string login, string tenantId, AuthTypes? authType = null)
        {
            // A null tenant is matched with IS NULL, since "= NULL" never matches; a null tenantId
            // finds only credentials stored without a tenant.
            var tenantIdFilter = tenantId == null ? "IS NULL" : $"= @tenantId";
            // The AuthType condition and its parameter are both added only when authType has a
            // value, so without it a login matches credentials of any type.
            var authTypePart = authType.HasValue ? $"AND \"AuthType\" = @authType" : string.Empty;
            var query = $"SELECT * FROM {ObjectName} WHERE \"Login\" = @login {authTypePart} AND \"TenantId\" {tenantIdFilter}";
            var parameters = new List<NpgsqlParameter>()
            {
                new NpgsqlParameter("login", NpgsqlDbType.Varchar) { Value = login }
            };
            if (authType.HasValue)
            {
                // AuthType is stored as smallint, so the enum is cast to short to match the column
                // type.
                parameters.Add(new NpgsqlParameter("authType", NpgsqlDbType.Smallint) { Value = (short)authType });
            }
            if (tenantId != null)
            {
                parameters.Add(new NpgsqlParameter("tenantId", NpgsqlDbType.Varchar) { Value = tenantId });
            }
            var entities = await SelectAsync(connection, query, parameters.ToArray()).ConfigureAwait(false);
            // When several credentials match, the first row returned is taken; the query has no
            // ORDER BY.
            return entities.FirstOrDefault();
        }

        /// <summary>
        /// Gets an external user credential by login, external provider name, and tenant identifier.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="login">The login of the user.</param>
        /// <param name="externalProviderName">The external provider name.</param>
        /// <param name="tenantId">The tenant identifier.</param>
        /// <returns>The user credential entity.</returns>
        public async Task<WorkflowServerUserCredentialEntity> GetExternalCredentialByLoginAsync(NpgsqlConnection connection, string login, string externalProviderName, string tenantId)
        {
            var tenantIdFilter = tenantId == null ? "IS NULL" : $"= @tenantId";
            // Only external credentials are searched here, and the provider name must also match,
            // so one login can exist under several providers.
            var query = $"SELECT * FROM {ObjectName} WHERE \"AuthType\" = @authType AND \"ExternalProviderName\" = @externalProvider AND \"Login\" = @login AND \"TenantId\" {tenantIdFilter}";
            var parameters = new List<NpgsqlParameter>()
            {
                new NpgsqlParameter("authType", NpgsqlDbType.Smallint) { Value = (short)AuthTypes.External },
                new NpgsqlParameter("externalProvider", NpgsqlDbType.Varchar) { Value = externalProviderName },
                new NpgsqlParameter("login", NpgsqlDbType.Varchar) { Value = login }
            };
            if (tenantId != null)
            {
                parameters.Add(new NpgsqlParameter("tenantId", NpgsqlDbType.Varchar) { Value = tenantId });
            }
            var entities = await SelectAsync(connection, query, parameters.ToArray()).ConfigureAwait(false);
            return entities.FirstOrDefault();
        }

        /// <summary>
        /// Gets user credentials by user identifier.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="userId">The user identifier.</param>
        /// <returns>An array of user credential entities.</returns>
        public async Task<WorkflowServerUserCredentialEntity[]> GetCredentialsByUserIdAsync(NpgsqlConnection connection, Guid userId)
        {
            var query = $"SELECT * FROM {ObjectName} WHERE \"UserId\" = @userId";
            return await SelectAsync(connection, query, new NpgsqlParameter("userId", NpgsqlDbType.Uuid) { Value = userId }).ConfigureAwait(false);
        }

        /// <summary>
        /// Updates the login of a user credential.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="credential">The user credential.</param>
        /// <param name="transaction">The transaction to be used for the command.</param>
        /// <returns>The number of rows affected.</returns>
        public async Task<int> UpdateLoginAsync(NpgsqlConnection connection, Credential credential, NpgsqlTransaction transaction = null)
        {
            // Only the login changes; the row is found by credential Id and has no lock check, so
            // the last writer wins.
            var commandText = $"UPDATE {ObjectName} SET \"Login\" = @login  WHERE \"Id\" = @id";
            return await ExecuteCommandNonQueryAsync(connection, commandText, transaction,
                new NpgsqlParameter("login", NpgsqlDbType.Varchar) { Value = credential.Login },
                new NpgsqlParameter("id", NpgsqlDbType.Uuid) { Value = credential.Id })
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Loads user credentials by user identifier.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="userId">The user identifier.</param>
        /// <returns>An array of user credential entities.</returns>
        public Task<WorkflowServerUserCredentialEntity[]> LoadCredentialsAsync(NpgsqlConnection connection, Guid userId)
        {
            return LoadCredentialsAsync(connection, new List<Guid> { userId });
        }

        /// <summary>
        /// Loads user credentials by user identifiers.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="usersIds">The user identifiers.</param>
        /// <returns>An array of user credential entities.</returns>
        public Task<WorkflowServerUserCredentialEntity[]> LoadCredentialsAsync(NpgsqlConnection connection, IEnumerable<Guid> usersIds)
        {
            // Ids are Guids, so quoting their text form gives valid literals. An empty sequence
            // returns no credentials without a query, since PostgreSQL rejects "IN ()".
            var ids = usersIds.ToList();
            if (ids.Count == 0)
            {
                return Task.FromResult(Array.Empty<WorkflowServerUserCredentialEntity>());
            }
            var query = $"SELECT * FROM {ObjectName} WHERE \"UserId\" IN ({string.Join(",", ids.Select(x => $"'{x}'"))})";
            return SelectAsync(connection, query);
        }

        /// <summary>
        /// Fills user credentials for the specified users.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="usermodels">The users to fill credentials for.</param>
        public async Task FillCredentialsAsync(NpgsqlConnection connection, User[] usermodels)
        {
            // All credentials for the given users are loaded in a single query, then grouped by
            // UserId.
            var credentials = await LoadCredentialsAsync(connection, usermodels.Select(x => x.Id)).ConfigureAwait(false);
            foreach (var group in credentials.GroupBy(c => c.UserId))
            {
                // Each group is attached to its user by Id; if two users in the array share an Id,
                // only the first receives the credentials.
                var user = usermodels.FirstOrDefault(u => u.Id == group.Key);
                foreach (var credential in group)
                {
                    WorkflowServerUserCredentialEntity.AddCredential(user, credential);
                }
            }
        }
    }
}
