/*
 * Creates or updates a workflow server user in MongoDB, together with the user's password, domain
 * and external credentials. It also routes user and credential calls from a WorkflowRuntime to the
 * overload for the MSSQL, PostgreSQL, MySQL, Oracle or MongoDB persistence provider in use. The
 * MongoDB update first checks that the requested logins belong to no other user in the tenant. It
 * then merges the form into the stored user and writes it back only if the lock value still
 * matches. Credentials are then reconciled against the form, and the new Id and Lock are copied
 * back into the form.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using RenvoVio.WorkflowServer.Model.PgSQL;
using RenvoVio.Workflow.PostgreSQL;
using Npgsql;
using RenvoVio.WorkflowServer.Model.Dapper;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Model.Users;
using RenvoVio.WorkflowServer.Model.MongoDB;
using WorkflowServerUser = RenvoVio.WorkflowServer.Model.MongoDB.WorkflowServerUser;
using WorkflowServerUserCredential = RenvoVio.WorkflowServer.Model.MongoDB.WorkflowServerUserCredential;
using MongoDB.Driver;
using RenvoVio.Workflow.MongoDB;
using System.Threading;
using RenvoVio.WorkflowServer.Model.MSSQL;
using Microsoft.Data.SqlClient;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.WorkflowServer.Model.MySQL;
using MySqlConnector;
using RenvoVio.Workflow.MySQL;
using RenvoVio.Workflow.Oracle;
using RenvoVio.WorkflowServer.Model.Oracle;
using Oracle.ManagedDataAccess.Client;
using RenvoVio.WorkflowServer.OpenIddict;
using RenvoVio.WorkflowServer.OpenIddict.Sync;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.WorkflowServer.Model.PostgreSQL;

namespace RenvoVio.WorkflowServer
{
    public static partial class DatabaseOperations
    {
        /// <summary>
        /// Updates the user named by form.Id, or inserts a new one when form.Id is null or
        /// forceCreate is set. With forceCreate, a non-null form.Id is kept as the new document's
        /// Id rather than being looked up.
        /// </summary>
        private static async Task<User> UpdateUserAsync(MongoDBProvider provider, UserEditModel form, bool forceCreate = false)
        {
            var userCollection = provider.Store.GetCollection<WorkflowServerUser>("WorkflowServerUser");
            var credentialCollection = provider.Store.GetCollection<WorkflowServerUserCredential>("WorkflowServerUserCredential");

            if (!string.IsNullOrEmpty(form.Login))
            {
                // A password login may belong to only one user per tenant. For a new user form.Id
                // is null, so any match differs from cred.UserId and throws. For an existing user,
                // a match on that user's own credential is allowed.
                var cred = await credentialCollection.Find(x => x.Login == form.Login && x.TenantId == form.TenantId && x.AuthType == AuthTypes.Password).FirstOrDefaultAsync().ConfigureAwait(false);
                if (cred != null && form.Id != cred.UserId)
                    throw new Exception($"Login {form.Login} already exists");
            }

            if (!string.IsNullOrEmpty(form.DomainLogin))
            {
                // Same uniqueness rule as for the password login, applied to domain credentials.
                var cred = await credentialCollection.Find(x => x.Login == form.DomainLogin && x.TenantId == form.TenantId && x.AuthType == AuthTypes.Domain).FirstOrDefaultAsync().ConfigureAwait(false);
                if (cred != null && form.Id != cred.UserId)
                    throw new Exception($"Domain login {form.DomainLogin} already exists");
            }

            User? user = null;
            WorkflowServerUserCredential[] credentials = [];
            var oldLock = default(Guid);

            if (form.Id != null && !forceCreate)
            {
                user = await GetUserAsync(provider, x => x.Id == form.Id.Value).ConfigureAwait(false);
                user?.AssertTenantId(form.OldTenantId);

                if (user == null)
                    throw new Exception($"User with Id {form.Id} not found");

                oldLock = form.Lock ?? user.Lock;
                user.Lock = Guid.NewGuid();
                user.Email = form.Email;
                user.Phone = form.Phone;
                user.IsLocked = form.IsLocked;
                user.Name = form.Name;
                user.Roles = form.Roles;
                user.ExternalId = form.ExternalId;
                user.Extensions = form.Extensions;
                user.TenantId = form.TenantId;

                // Only an existing user has credentials loaded. On the insert path the array stays
                // empty, so every credential branch below creates new records and deletes none.
                var c = await credentialCollection.Find(x => x.UserId == user.Id).ToListAsync().ConfigureAwait(false);
                credentials = [.. c];
            }

            using var session = provider.Store.Client.StartSession();
            session.StartTransaction();
            if (user == null)
            {
                // A new user always gets a fresh Lock. Its Id is form.Id when forceCreate was
                // given one, otherwise a new Guid.
                var model = new WorkflowServerUser
                {
                    Email = form.Email,
                    Phone = form.Phone,
                    Name = form.Name,
                    TenantId = form.TenantId,
                    Extensions = form.Extensions,
                    IsLocked = form.IsLocked,
                    ExternalId = form.ExternalId,
                    Id = form.Id ?? Guid.NewGuid(),
                    Lock = Guid.NewGuid(),
                    Roles = form.Roles
                };

                await userCollection.InsertOneAsync(model).ConfigureAwait(false);
                user = WorkflowServerUser.GetModel(model);
            }
            else
            {
                // A fresh entity is built from the merged values. Only these fields are written,
                // so every field set on user above must be listed here to reach the
                // replacement document.
                var userEntity = new WorkflowServerUser
                {
                    Email = user.Email,
                    Phone = user.Phone,
                    Name = user.Name,
                    TenantId = user.TenantId,
                    Extensions = user.Extensions,
                    IsLocked = user.IsLocked,
                    ExternalId = user.ExternalId,
                    Id = user.Id,
                    Lock = user.Lock,
                    Roles = user.Roles
                };

                var result = await userCollection.ReplaceOneAsync(x => x.Id == user.Id && x.Lock == oldLock, userEntity).ConfigureAwait(false);
                if (result.ModifiedCount == 0)
                {
                    session.AbortTransaction();
                    throw new Exception($"Caught concurrency locking exception during the user update. User id: {user.Id} ");
                }
            }

            // Password credential: an existing one is updated in place only for fields that
            // changed. A new one is created when the user has none yet.
            if (!string.IsNullOrEmpty(form.Login))
            {
                var login = credentials.FirstOrDefault(c => c.AuthType == AuthTypes.Password);

                if (login != null)
                {
                    bool needUpdate = false;
                    if (login.Login != form.Login)
                    {
                        login.Login = form.Login;
                        needUpdate = true;
                    }

                    if (login.TenantId != form.TenantId)
                    {
                        login.TenantId = form.TenantId;
                        needUpdate = true;
                    }

                    // An empty form.Password keeps the stored hash and salt. A non-empty one
                    // always gets a new salt and hash, so the credential is rewritten even if the
                    // password is the same.
                    if (!string.IsNullOrEmpty(form.Password))
                    {
                        var salt = PasswordHelper.GenerateSalt();
                        login.PasswordSalt = salt;
                        login.PasswordHash = PasswordHelper.GeneratePasswordHash(form.Password, salt);
                        needUpdate = true;
                    }

                    if (needUpdate)
                        await credentialCollection.ReplaceOneAsync(x => x.Id == login.Id, login).ConfigureAwait(false);

                    // The credential is passed to WorkflowServerUserCredential.AddCredential with
                    // the user whether or not it was rewritten.
                    WorkflowServerUserCredential.AddCredential(user, login, false);
                }
                else
                {
                    var salt = PasswordHelper.GenerateSalt();
                    var newCredentials = new Credential
                    {
                        AuthType = AuthTypes.Password,
                        Id = Guid.NewGuid(),
                        Login = form.Login,
                        PasswordSalt = salt,
                        PasswordHash = PasswordHelper.GeneratePasswordHash(form.Password, salt)
                    };
                    // Writing the record and associating it with the user are left to
                    // AddUserCredentialAsync.
                    await AddUserCredentialAsync(credentialCollection, user, newCredentials).ConfigureAwait(false);
                }
            }
            else if (form.DeleteLoginCredentials)
            {
                var login = credentials.FirstOrDefault(c => c.AuthType == AuthTypes.Password);
                if (login != null)
                {
                    // The provider-level delete throws when no credential with that Id exists.
                    await DeleteCredentialAsync(provider, login.Id);
                }
            }

            // Domain credentials hold only a login and tenant, with no password fields.
            if (!string.IsNullOrEmpty(form.DomainLogin))
            {
                var login = credentials.FirstOrDefault(c => c.AuthType == AuthTypes.Domain);

                if (login != null)
                {
                    // A changed login or tenant rewrites both fields together.
                    if (login.Login != form.DomainLogin || login.TenantId != form.TenantId)
                    {
                        login.TenantId = form.TenantId;
                        login.Login = form.DomainLogin;
                        await credentialCollection.ReplaceOneAsync(x => x.Id == login.Id, login).ConfigureAwait(false);
                    }
                    WorkflowServerUserCredential.AddCredential(user, login, false);
                }
                else
                {
                    var newCredentials = new Credential
                    {
                        AuthType = AuthTypes.Domain,
                        Id = Guid.NewGuid(),
                        Login = form.DomainLogin
                    };
                    await AddUserCredentialAsync(credentialCollection, user, newCredentials).ConfigureAwait(false);
                }
            }
            else
            {
                var login = credentials.FirstOrDefault(c => c.AuthType == AuthTypes.Domain);
                if (login != null)
                {
                    await credentialCollection.DeleteOneAsync(x => x.Id == login.Id).ConfigureAwait(false);
                }
            }

            // External credentials are never created here. Each stored one whose Id appears in
            // form.ExternalLogins is kept and passed to AddCredential, and every other one is
            // deleted.
            foreach (var external in credentials.Where(x => x.AuthType == AuthTypes.External))
            {
                if (!form.ExternalLogins.Any(x => x.Id == external.Id))
                    await credentialCollection.DeleteOneAsync(x => x.Id == external.Id).ConfigureAwait(false);
                else
                {
                    WorkflowServerUserCredential.AddCredential(user, external, false);
                }
            }

            // The transaction is committed only after all credential changes. An exception thrown
            // earlier leaves the method before this line.
            session.CommitTransaction();
            // Copying the new Id and Lock back into the form lets the caller send its next update
            // with the current lock.
            form.Id = user.Id;
            form.Lock = user.Lock;

            return user;
        }

        /// <summary>
        /// Dispatches on the runtime's persistence provider type. Any provider other than the five
        /// listed throws.
        /// </summary>
        public static Task DeleteUsersAsync(WorkflowRuntime wfruntime, Guid[] ids)
        {
            switch (wfruntime.PersistenceProvider)
            {
                case MSSQLProvider provider:
                    return DeleteUsersAsync(provider, ids);
                case PostgreSQLProvider provider:
                    return DeleteUsersAsync(provider, ids);
                case MySQLProvider provider:
                    return DeleteUsersAsync(provider, ids);
                case OracleProvider provider:
                    return DeleteUsersAsync(provider, ids);
                case MongoDBProvider provider:
                    return DeleteUsersAsync(provider, ids);
                default:
                    throw new Exception("This provider is unsupported!");
            }
        }

        /// <summary>
        /// Same provider dispatch, returning the stored users from the matching GetUsersAsync
        /// overload.
        /// </summary>
        public static Task<IEnumerable<User>> GetAllUsersAsync(WorkflowRuntime wfruntime)
        {
            switch (wfruntime.PersistenceProvider)
            {
                case MSSQLProvider provider:
                    return GetUsersAsync(provider);
                case PostgreSQLProvider provider:
                    return GetUsersAsync(provider);
                case MySQLProvider provider:
                    return GetUsersAsync(provider);
                case OracleProvider provider:
                    return GetUsersAsync(provider);
                case MongoDBProvider provider:
                    return GetUsersAsync(provider);
                default:
                    throw new Exception("This provider is unsupported!");
            }
        }

        /// <summary>
        /// Unlike the other dispatchers, each backend here maps to a differently named sync method.
        /// MongoDB goes to ApplyUserSyncAsync.
        /// </summary>
        public static Task SyncUsersAsync(WorkflowRuntime wfruntime, UserSync userSync)
        {
            switch (wfruntime.PersistenceProvider)
            {
                case MSSQLProvider provider:
                    return SyncUsersMSSQLAsync(provider, userSync);
                case PostgreSQLProvider provider:
                    return SyncUsersAndCredentialsPostgreSQL(provider, userSync);
                case MySQLProvider provider:
                    return SyncUsersMySQLAsync(provider, userSync);
                case OracleProvider provider:
                    return SyncUsersAndCredentialsOracle(provider, userSync);
                case MongoDBProvider provider:
                    return ApplyUserSyncAsync(provider, userSync);
                default:
                    throw new Exception("This provider is unsupported!");
            }
        }

        /// <summary>
        /// Routes a credential delete to the provider overload. Every overload throws when nothing
        /// was deleted.
        /// </summary>
        public static Task DeleteCredentialAsync(WorkflowRuntime wfruntime, Guid id)
        {
            switch (wfruntime.PersistenceProvider)
            {
                case MSSQLProvider provider:
                    return DeleteCredentialAsync(provider, id);
                case PostgreSQLProvider provider:
                    return DeleteCredentialAsync(provider, id);
                case MySQLProvider provider:
                    return DeleteCredentialAsync(provider, id);
                case OracleProvider provider:
                    return DeleteCredentialAsync(provider, id);
                case MongoDBProvider provider:
                    return DeleteCredentialAsync(provider, id);
                default:
                    throw new Exception("This provider is unsupported!");
            }
        }

        /// <summary>
        /// DeleteAsync's result is compared with 0. A zero result is reported as a missing
        /// credential rather than ignored.
        /// </summary>
        private static async Task DeleteCredentialAsync(MSSQLProvider provider, Guid id)
        {
            // The connection is disposed asynchronously when the method ends, including when the
            // not-found exception is thrown.
            await using var connection = provider.OpenConnection();
            if (await provider.WorkflowServerUserCredential().DeleteAsync(connection, id).ConfigureAwait(false) == 0)
                throw new Exception($"Credential with ID '{id}' not found.");
        }

        private static async Task DeleteCredentialAsync(PostgreSQLProvider provider, Guid id)
        {
            await using var connection = provider.OpenConnection();
            
            if (await provider.WorkflowServerUserCredential().DeleteAsync(connection, id).ConfigureAwait(false) == 0)
                throw new Exception($"Credential with ID '{id}' not found.");
        }
        private static async Task DeleteCredentialAsync(MySQLProvider provider, Guid id)
        {
            await using var connection = provider.OpenConnection();
            
            if (await provider.WorkflowServerUserCredential().DeleteAsync(connection, id).ConfigureAwait(false) == 0)
                throw new Exception($"Credential with ID '{id}' not found.");
        }
        private static async Task DeleteCredentialAsync(OracleProvider provider, Guid id)
        {
            await using var connection = provider.OpenConnection();
            
            if (await provider.WorkflowServerUserCredential().DeleteAsync(connection, id).ConfigureAwait(false) == 0)
                throw new Exception($"Credential with ID '{id}' not found.");
        }

        /// <summary>
        /// MongoDB variant: DeletedCount of 0 means no document had this Id, so it throws the same
        /// not-found error as the SQL overloads.
        /// </summary>
        private static async Task DeleteCredentialAsync(MongoDBProvider provider, Guid id)
        {
            var collection = provider.Store.GetCollection<WorkflowServerUserCredential>("WorkflowServerUserCredential");
            var result = await collection.DeleteOneAsync(x => x.Id == id).ConfigureAwait(false);
            if (result.DeletedCount == 0)
                throw new Exception($"Credential with ID '{id}' not found.");
        }

        /// <summary>
        /// Each case awaits its provider check and returns the result. An unsupported provider
        /// throws instead of returning false.
        /// </summary>
        public static async Task<bool> CheckDatabaseConnectionAsync(WorkflowRuntime runtime)
        {
            switch (runtime.PersistenceProvider)
            {
                case MSSQLProvider provider:
                    return await CheckDatabaseConnectionAsync(provider, runtime).ConfigureAwait(false);
                case PostgreSQLProvider provider:
                    return await CheckDatabaseConnectionAsync(provider, runtime).ConfigureAwait(false);
                case MySQLProvider provider:
                    return await CheckDatabaseConnectionAsync(provider, runtime).ConfigureAwait(false);
                case OracleProvider provider:
                    return await CheckDatabaseConnectionAsync(provider, runtime).ConfigureAwait(false);
                case MongoDBProvider provider:
                    return await CheckDatabaseConnectionAsync(provider, runtime).ConfigureAwait(false);
                default:
                    throw new Exception("This provider is unsupported!");
            }
        }
    }
}
