/*
 * Reads users with their credentials from PostgreSQL, and writes a prepared user synchronization
 * batch into MSSQL or MySQL. The read method loads all users and all credentials over one
 * connection, then attaches each credential to its owner in memory. Both write methods run the
 * same three steps in one transaction on one connection: lock-guarded updates of existing users,
 * login updates of existing credentials, then inserts of new users with their credentials. A lock
 * mismatch rolls back and throws, and the commit is reached only after all three steps finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.Workflow.MSSQL;
using RenvoVio.Workflow.MySQL;
using RenvoVio.Workflow.Oracle;
using RenvoVio.Workflow.PostgreSQL;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Model.Entity;
using RenvoVio.WorkflowServer.Model.MSSQL;
using RenvoVio.WorkflowServer.Model.MySQL;
using RenvoVio.WorkflowServer.Model.Oracle;
using RenvoVio.WorkflowServer.Model.PostgreSQL;
using RenvoVio.WorkflowServer.OpenIddict.Sync;

namespace RenvoVio.WorkflowServer
{
    public static partial class DatabaseOperations
    {
        #region PostgreSQL

        public static async Task<IEnumerable<User>> UsersPostgreSQLAsync(PostgreSQLProvider provider)
        {
            await using var connection = provider.OpenConnection();
            var list = await provider.WorkflowServerUser().GetAllAsync(connection).ConfigureAwait(false);
            var credentials = await provider.WorkflowServerUserCredential().SelectAllAsync(connection).ConfigureAwait(false);
            foreach (var credential in credentials)
            {
                // Each credential finds its owner by a linear search of the loaded list, so a
                // credential whose UserId matches no user passes null to AddCredential.
                WorkflowServerUserCredentialEntity.AddCredential(list.FirstOrDefault(u => u.Id == credential.UserId), credential);
            }

            // The returned list is the same list that was handed to AddCredential for each
            // credential.
            return list;
        }

        #endregion

        #region MSSQL
        public static async Task SyncUsersMSSQLAsync(MSSQLProvider provider, UserSync userSync)
        {
            await using var connection = provider.OpenConnection();

            await using var transaction = connection.BeginTransaction();
            foreach (var user in userSync.UsersToUpdate)
            {
                // Optimistic concurrency: the old lock identifies the row version read earlier,
                // and a fresh Guid is written so the next writer can detect this change.
                var oldLock = user.Lock;
                user.Lock = Guid.NewGuid();
                var result = await provider.WorkflowServerUser().UpdateUserAsync(connection, user, oldLock, transaction).ConfigureAwait(false);
                // Zero affected rows means the stored lock no longer equals oldLock, or the row is
                // gone; the in-memory user already holds the new Guid at this point.
                if (result == 0)
                {
                    // Undoes every user update made earlier in this loop, so none of the batch is
                    // applied.
                    transaction.Rollback();
                    throw new Exception($"User {user.Id} was changed during user synchronization.");
                }
            }

            // Affected rows are not checked here, unlike the user updates above.
            foreach (var credential in userSync.CredentialsToUpdate)
            {
                await provider.WorkflowServerUserCredential().UpdateLoginAsync(connection, credential, transaction).ConfigureAwait(false);
            }

            foreach (var user in userSync.UsersToCreate)
            {
                // Roles is stored as JSON text, and Lock is copied from the incoming user rather
                // than regenerated.
                var newUser = new WorkflowServerUserEntity
                {
                    Email = user.Email,
                    Name = user.Name,
                    Phone = user.Phone,
                    TenantId = user.TenantId,
                    Id = user.Id,
                    Lock = user.Lock,
                    ExternalId = user.ExternalId,
                    Roles = JsonConvert.SerializeObject(user.Roles)
                };

                await provider.WorkflowServerUser().InsertAsync(connection, newUser, transaction).ConfigureAwait(false);
                foreach (var credential in user.Credentials)
                {
                    // UserId and TenantId come from the new user row, so each inserted credential
                    // shares its owner's tenant.
                    var newCredential = new WorkflowServerUserCredentialEntity
                    {
                        Id = credential.Id,
                        AuthType = credential.AuthType,
                        Login = credential.Login,
                        PasswordSalt = credential.PasswordSalt,
                        PasswordHash = credential.PasswordHash,
                        UserId = newUser.Id,
                        TenantId = newUser.TenantId,
                        ExternalProviderName = credential.ExternalProviderName
                    };

                    await provider.WorkflowServerUserCredential().InsertAsync(connection, newCredential, transaction).ConfigureAwait(false);
                }
            }

            // Reached only when nothing threw; an exception from an insert leaves the transaction
            // uncommitted, and disposing it through await using rolls it back.
            transaction.Commit();
        }
        #endregion

        #region MySQL
        /// <summary>
        /// Follows the same steps in the same order as the MSSQL version, against a MySQL provider.
        /// </summary>
        public static async Task SyncUsersMySQLAsync(MySQLProvider provider, UserSync userSync)
        {
            await using var connection = provider.OpenConnection();
            await using var transaction = connection.BeginTransaction();
            foreach (var user in userSync.UsersToUpdate)
            {
                var oldLock = user.Lock;
                user.Lock = Guid.NewGuid();
                var result = await provider.WorkflowServerUser().UpdateUserAsync(connection, user, oldLock, transaction).ConfigureAwait(false);
                // As with MSSQL, zero affected rows aborts the whole batch, including user updates
                // already made in this loop.
                if (result == 0)
                {
                    transaction.Rollback();
                    throw new Exception($"User {user.Id} was changed during user synchronization.");
                }
            }

            foreach (var credential in userSync.CredentialsToUpdate)
            {
                await provider.WorkflowServerUserCredential().UpdateLoginAsync(connection, credential, transaction).ConfigureAwait(false);
            }

            foreach (var user in userSync.UsersToCreate)
            {
                var newUser = new WorkflowServerUserEntity
                {
                    Email = user.Email,
                    Name = user.Name,
                    Phone = user.Phone,
                    TenantId = user.TenantId,
                    Id = user.Id,
                    Lock = user.Lock,
                    ExternalId = user.ExternalId,
                    Roles = JsonConvert.SerializeObject(user.Roles)
                };

                await provider.WorkflowServerUser().InsertAsync(connection, newUser, transaction).ConfigureAwait(false);
                foreach (var credential in user.Credentials)
                {
                    var newCredential = new WorkflowServerUserCredentialEntity
                    {
                        Id = credential.Id,
                        AuthType = credential.AuthType,
                        Login = credential.Login,
                        PasswordSalt = credential.PasswordSalt,
                        PasswordHash = credential.PasswordHash,
                        UserId = newUser.Id,
                        TenantId = newUser.TenantId,
                        ExternalProviderName = credential.ExternalProviderName
                    };

                    // Credentials are inserted right after their owner, so the user row already
                    // exists in the transaction when its credentials reference it.
                    await provider.WorkflowServerUserCredential().InsertAsync(connection, newCredential, transaction).ConfigureAwait(false);
                }
            }

            // Commits user updates, credential login updates and all inserts together as one unit.
            transaction.Commit();
        }
        #endregion
    }
}
