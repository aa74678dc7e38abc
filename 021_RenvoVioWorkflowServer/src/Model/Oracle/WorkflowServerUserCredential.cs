/*
 * Reads and updates rows of the Oracle WorkflowServerUserCredential table, each linking a user id
 * to a login together with its auth type, password salt and hash, external provider name and
 * tenant. Login lookups match one login within a tenant, treating a null tenant as IS NULL, while
 * the load methods fetch all credentials of one or many users. FillCredentialsAsync loads the
 * credentials for a batch of User models in one query and attaches each credential to its owner
 * through WorkflowServerUserCredentialEntity.AddCredential.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using RenvoVio.Workflow.Oracle;
using RenvoVio.WorkflowServer.Model.Entity;
using RenvoVio.WorkflowServer.OpenIddict;
using Oracle.ManagedDataAccess.Client;

namespace RenvoVio.WorkflowServer.Model.Oracle
{
    public class WorkflowServerUserCredential : DbObject<WorkflowServerUserCredentialEntity>
    {
        /// <summary>
        /// Registers the columns with the base class: Id is the Raw key, UserId is Raw, AuthType is
        /// stored as Int16, and the rest keep the base's default type.
        /// </summary>
        public WorkflowServerUserCredential(string schemaName, int commandTimeout) : base(schemaName, "WorkflowServerUserCredential", commandTimeout)
        {
            DBColumns.AddRange(new[]
            {
                new ColumnInfo {Name = nameof(WorkflowServerUserCredentialEntity.Id), Type = OracleDbType.Raw, IsKey = true},
                new ColumnInfo {Name = nameof(WorkflowServerUserCredentialEntity.UserId), Type = OracleDbType.Raw},
                new ColumnInfo {Name = nameof(WorkflowServerUserCredentialEntity.Login) },
                new ColumnInfo {Name = nameof(WorkflowServerUserCredentialEntity.AuthType), Type = OracleDbType.Int16 },
                new ColumnInfo {Name = nameof(WorkflowServerUserCredentialEntity.PasswordSalt) },
                new ColumnInfo {Name = nameof(WorkflowServerUserCredentialEntity.PasswordHash)},
                new ColumnInfo {Name = nameof(WorkflowServerUserCredentialEntity.ExternalProviderName)},
                new ColumnInfo {Name = nameof(WorkflowServerUserCredentialEntity.TenantId) },
            });
        }

        public async Task<WorkflowServerUserCredentialEntity> GetCredentialByLoginAsync(OracleConnection connection, string login, string tenantId, AuthTypes? authType = null)
        {
            // A null tenant is matched with IS NULL, and the auth type condition is added only
            // when one is given. Parameters are appended in the order their placeholders appear:
            // login, then authType, then tenantId.
            string additionalFilter = tenantId == null ? "IS NULL" : "= :tenantId";
            var authTypeFilter = authType.HasValue ? "AND AUTHTYPE = :authType" : string.Empty;
            string commandText = $"SELECT * FROM {ObjectName} WHERE LOGIN = :login {authTypeFilter} AND TENANTID {additionalFilter}";

            List<OracleParameter> parameters = new List<OracleParameter>
            {
                new OracleParameter("login", OracleDbType.NVarchar2, login, System.Data.ParameterDirection.Input)
            };
            if (authType.HasValue)
            {
                parameters.Add(new OracleParameter("authType", OracleDbType.Int16, (short)authType.Value, System.Data.ParameterDirection.Input));
            }
            if (tenantId != null)
            {
                parameters.Add(new OracleParameter("tenantId", OracleDbType.NVarchar2, tenantId, System.Data.ParameterDirection.Input));
            }

            // Returns the first matching credential, or null when none match.
            return (await SelectAsync(connection, commandText, parameters.ToArray()).ConfigureAwait(false))
                .FirstOrDefault();
        }

        public async Task<WorkflowServerUserCredentialEntity> GetExternalCredentialByLoginAsync(OracleConnection connection, string login, string externalProviderName, string tenantId)
        {
            string additionalFilter = tenantId == null ? "IS NULL" : "= :tenantId";

            // Fixed to external credentials: the auth type is always AuthTypes.External, and the
            // login must match within the given provider and tenant, with placeholders and
            // parameters in the same order.
            var commandText =
                $"SELECT * FROM {ObjectName} WHERE AUTHTYPE = :authType AND EXTERNALPROVIDERNAME = :externalProvider AND LOGIN = :login AND TENANTID {additionalFilter}";

            List<OracleParameter> parameters = new List<OracleParameter>
            {
                new OracleParameter("authType", OracleDbType.Int16, (short)AuthTypes.External, System.Data.ParameterDirection.Input),
                new OracleParameter("externalProvider", OracleDbType.NVarchar2, externalProviderName, System.Data.ParameterDirection.Input),
                new OracleParameter("login", OracleDbType.NVarchar2, login, System.Data.ParameterDirection.Input)
            };
            if (tenantId != null)
            {
                parameters.Add(new OracleParameter("tenantId", OracleDbType.NVarchar2, tenantId, System.Data.ParameterDirection.Input));
            }

            return (await SelectAsync(connection, commandText, parameters.ToArray())
                .ConfigureAwait(false)).FirstOrDefault();
        }

        public async Task<WorkflowServerUserCredentialEntity[]> GetCredentialsByUserIdAsync(OracleConnection connection, Guid userId)
        {
            var commandText = $"SELECT * FROM {ObjectName} WHERE USERID = :userId";
            // Parameterized load for a single user; LoadCredentialsAsync does the same for many
            // users at once by inlining literals.
            return await SelectAsync(connection, commandText, new OracleParameter("userId", OracleDbType.Raw, userId.ToByteArray(), System.Data.ParameterDirection.Input)).ConfigureAwait(false);
        }


        public Task<int> UpdateLoginAsync(OracleConnection connection, Credential credential, OracleTransaction transaction = null)
        {
            // Changes only the login text of the credential with the given id and leaves every
            // other column as it is.
            var commandText = $"UPDATE {ObjectName} SET LOGIN = :login  WHERE ID = :id";
            return ExecuteCommandNonQueryAsync(connection, commandText, transaction,
                new OracleParameter("login", OracleDbType.NVarchar2, credential.Login, System.Data.ParameterDirection.Input),
                new OracleParameter("id", OracleDbType.Raw, credential.Id.ToByteArray(), System.Data.ParameterDirection.Input));
        }

        public Task<WorkflowServerUserCredentialEntity[]> LoadCredentialsAsync(OracleConnection connection, Guid userId)
        {
            return LoadCredentialsAsync(connection, new List<Guid>() { userId });
        }

        public Task<WorkflowServerUserCredentialEntity[]> LoadCredentialsAsync(OracleConnection connection, IEnumerable<Guid> usersIds)
        {
            // User ids become HEXTORAW literals of their ToByteArray bytes, matching the Raw
            // layout of the UserId column. An empty id list returns an empty array without
            // querying, because IN () is not valid SQL.
            var strids = usersIds.Select(x => $"HEXTORAW('{BitConverter.ToString(x.ToByteArray()).Replace("-", string.Empty)}')").ToList();
            if (strids.Count == 0)
            {
                return Task.FromResult(Array.Empty<WorkflowServerUserCredentialEntity>());
            }
            var commandText = $"SELECT * FROM {ObjectName} WHERE USERID IN ({string.Join(",", strids)})";
            return SelectAsync(connection, commandText);
        }

        public async Task FillCredentialsAsync(OracleConnection connection, User[] usermodels)
        {
            // One query loads the credentials for all given users. They are then grouped by
            // UserId, and each group is attached to the user model with the same Id. A user with
            // no credentials gets nothing added.
            var credentials = await LoadCredentialsAsync(connection, usermodels.Select(x => x.Id)).ConfigureAwait(false);

            foreach (var byusergroup in credentials.GroupBy(c => c.UserId))
            {
                var usermodel = usermodels.FirstOrDefault(u => u.Id == byusergroup.Key);
                foreach (var entity in byusergroup)
                {
                    WorkflowServerUserCredentialEntity.AddCredential(usermodel, entity);
                }
            }
        }
    }
}
