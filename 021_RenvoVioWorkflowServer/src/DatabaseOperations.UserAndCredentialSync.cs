/*
 * Applies one user synchronization batch to the user and credential tables inside a single
 * database transaction, with one method each for MySQL, Oracle and PostgreSQL that run the same
 * steps through that provider's repositories. Each method first updates existing users under an
 * optimistic lock, then updates credential logins, then inserts new users followed by their
 * credentials, and commits only after all of these have finished. A user update that affects zero
 * rows rolls the transaction back and throws, so nothing from the batch is kept. Users in the
 * update list get a new Lock written onto the passed objects.
 */
using System;
using System.Data.Common;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json;
using RenvoVio.Workflow.MySQL;
using RenvoVio.Workflow.Oracle;
using RenvoVio.Workflow.PostgreSQL;
using RenvoVio.WorkflowServer.Model.Entity;
using Oracle.ManagedDataAccess.Client;
using RenvoVio.WorkflowServer.Model.PostgreSQL;
using RenvoVio.WorkflowServer.Model.Oracle;
using RenvoVio.WorkflowServer.Model.MySQL;

namespace RenvoVio.WorkflowServer
{
    public static partial class DatabaseOperations
    {
        /// <summary>
        /// MySQL variant. The caller supplies an already configured provider and a UserSync whose
        /// three lists drive the work; if all three lists are empty, an empty transaction is opened
        /// and committed.
        /// </summary>
        public static async Task SyncUsersAndCredentialsMySql(MySQLProvider provider, OpenIddict.Sync.UserSync userSync)
        {
            // The connection and the transaction are both disposed by await using, so an exception
            // from any awaited call leaves the block without reaching Commit, and the transaction
            // is disposed uncommitted.
            await using (var connection = provider.OpenConnection())
            {
                await using (var transaction = connection.BeginTransaction())
                {
                    foreach (var user in userSync.UsersToUpdate)
                    {
                        // The current Lock is kept so the update can be matched against the
                        // version the caller read. For example, with Lock A on the object, oldLock
                        // becomes A and the object is sent with a fresh Lock B, so the stored
                        // value moves from A to B.
                        var oldLock = user.Lock;
                        // The new Guid is assigned to the caller's object itself, so it stays on
                        // that object even if the transaction is later rolled back.
                        user.Lock = Guid.NewGuid();

                        var updateUserResult = await provider.WorkflowServerUser()
                            .UpdateUserAsync(connection, user, oldLock, transaction).ConfigureAwait(false);
                        // Zero affected rows is treated as the user having been changed or removed
                        // by someone else since it was read. Users earlier in the list may already
                        // have been updated, which is why the whole transaction is rolled back
                        // instead of skipping this one.
                        if (updateUserResult == 0)
                        {
                            transaction.Rollback();
                            throw new Exception($"User {user.Id} was changed during user synchronization.");
                        }
                    }

                    // Credential login updates run only after every user update has passed its
                    // lock check. Their results are not checked, so a credential that matches no
                    // row does not stop the batch.
                    foreach (var credential in userSync.CredentialsToUpdate)
                    {
                        await provider.WorkflowServerUserCredential().UpdateLoginAsync(connection, credential, transaction).ConfigureAwait(false);
                    }

                    foreach (var user in userSync.UsersToCreate)
                    {
                        // New users keep the Lock value they arrive with instead of getting a
                        // fresh Guid. Roles are stored as a JSON string produced by
                        // Newtonsoft.Json.
                        var newUser = new WorkflowServerUserEntity()
                        {
                            Email = user.Email,
                            Phone = user.Phone,
                            Name = user.Name,
                            TenantId = user.TenantId,
                            Id = user.Id,
                            Lock = user.Lock,
                            ExternalId = user.ExternalId,
                            Roles = JsonConvert.SerializeObject(user.Roles)
                        };

                        // The user row is inserted before its credentials, so it already exists in
                        // this transaction when credential rows that carry its Id are added.
                        await provider.WorkflowServerUser().InsertAsync(connection, newUser, transaction).ConfigureAwait(false);

                        foreach (var credential in user.Credentials)
                        {
                            // UserId and TenantId are taken from the user entity just built, not
                            // from the credential, so every inserted credential belongs to the
                            // same user and tenant as its parent row.
                            var newCredential = new WorkflowServerUserCredentialEntity()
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

                    // Reached only when every update and insert has completed without throwing.
                    // Only then do the changes become visible to other connections.
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Oracle variant, with the same steps and order as the MySQL method, using the Oracle
        /// provider's repositories for the connection and queries.
        /// </summary>
        public static async Task SyncUsersAndCredentialsOracle(OracleProvider provider, OpenIddict.Sync.UserSync userSync)
        {
            await using (var connection = provider.OpenConnection())
            {
                await using (var transaction = connection.BeginTransaction())
                {
                    foreach (var user in userSync.UsersToUpdate)
                    {
                        // The previous Lock is handed to the update as the expected value while
                        // the object is sent with a fresh Guid.
                        var oldLock = user.Lock;
                        user.Lock = Guid.NewGuid();

                        var updateUserResult = await provider.WorkflowServerUser()
                            .UpdateUserAsync(connection, user, oldLock,
                                transaction).ConfigureAwait(false);
                        // A zero count means the expected Lock no longer matched, so the batch is
                        // abandoned before any credential work or inserts take place.
                        if (updateUserResult == 0)
                        {
                            transaction.Rollback();
                            throw new Exception(
                                $"User {user.Id} was changed during user synchronization.");
                        }
                    }

                    // Logins are updated only after all users in the update list have passed their
                    // lock check.
                    foreach (var credential in userSync.CredentialsToUpdate)
                    {
                        await provider.WorkflowServerUserCredential().UpdateLoginAsync(connection,
                            credential, transaction).ConfigureAwait(false);
                    }

                    foreach (var user in userSync.UsersToCreate)
                    {
                        var newUser = new WorkflowServerUserEntity()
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

                        // The parent user is written first so that the credentials inserted next
                        // can use its Id and TenantId.
                        await provider.WorkflowServerUser().InsertAsync(connection, newUser,
                            transaction).ConfigureAwait(false);

                        foreach (var credential in user.Credentials)
                        {
                            var newCredential = new WorkflowServerUserCredentialEntity()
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

                            await provider.WorkflowServerUserCredential().InsertAsync(connection,
                                newCredential, transaction).ConfigureAwait(false);
                        }
                    }

                    // Commit happens once, at the end, so a failure on any user or credential
                    // leaves none of the batch stored.
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// PostgreSQL variant, following the same update, login update, insert and commit order as
        /// the other two methods.
        /// </summary>
        public static async Task SyncUsersAndCredentialsPostgreSQL(PostgreSQLProvider provider, OpenIddict.Sync.UserSync userSync)
        {
            await using (var connection = provider.OpenConnection())
            {
                await using (var transaction = connection.BeginTransaction())
                {
                    foreach (var user in userSync.UsersToUpdate)
                    {
                        var oldLock = user.Lock;
                        // The swap works as in the other variants. The stored row must still hold
                        // oldLock for the update to count, and it then receives the new Guid.
                        user.Lock = Guid.NewGuid();

                        var updateUserResult = await provider.WorkflowServerUser()
                            .UpdateUserAsync(connection, user, oldLock,
                                transaction).ConfigureAwait(false);
                        if (updateUserResult == 0)
                        {
                            transaction.Rollback();
                            // The exception carries the Id of the first user whose lock check
                            // failed. The users after it in the list are not attempted.
                            throw new Exception(
                                $"User {user.Id} was changed during user synchronization.");
                        }
                    }

                    foreach (var credential in userSync.CredentialsToUpdate)
                    {
                        await provider.WorkflowServerUserCredential().UpdateLoginAsync(connection,
                            credential, transaction).ConfigureAwait(false);
                    }

                    // Users to create are inserted only after updates and login changes, each
                    // immediately followed by its own credentials.
                    foreach (var user in userSync.UsersToCreate)
                    {
                        var newUser = new WorkflowServerUserEntity()
                        {
                            Email = user.Email,
                            Phone = user.Phone,
                            Name = user.Name,
                            TenantId = user.TenantId,
                            Id = user.Id,
                            Lock = user.Lock,
                            ExternalId = user.ExternalId,
                            Roles = JsonConvert.SerializeObject(user.Roles)
                        };

                        await provider.WorkflowServerUser().InsertAsync(connection, newUser,
                            transaction).ConfigureAwait(false);

                        foreach (var credential in user.Credentials)
                        {
                            // The parent's Id and TenantId are copied into each credential, which
                            // ties it to the row inserted just above.
                            var newCredential = new WorkflowServerUserCredentialEntity()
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

                            await provider.WorkflowServerUserCredential().InsertAsync(connection,
                                newCredential, transaction).ConfigureAwait(false);
                        }
                    }

                    // Commit is the only place where the batch is made permanent. Leaving the
                    // block early disposes the transaction without committing it.
                    transaction.Commit();
                }
            }
        }
    }
}
