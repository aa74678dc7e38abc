/*
 * Loads users with their attached credentials from SQL Server, MySQL or Oracle, and applies a user
 * synchronization batch to MongoDB inside one transaction. The three load methods follow one
 * pattern: open a connection, read every user and every credential over it, attach each credential
 * to the user whose Id matches its UserId, then dispose the connection in finally. The MongoDB
 * method updates existing users under an optimistic lock, then changes credential logins, then
 * inserts new users with their credentials. It commits only after all three steps; a lock mismatch
 * aborts the transaction and throws.
 */
#nullable enable annotations
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Driver;
using RenvoVio.Workflow;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.MongoDB;
using RenvoVio.Workflow.MySQL;
using RenvoVio.Workflow.Oracle;
using RenvoVio.Workflow.PostgreSQL;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Model.MSSQL;
using RenvoVio.WorkflowServer.OpenIddict.Sync;
using RenvoVio.WorkflowServer.Model.Oracle;
using RenvoVio.WorkflowServer.Model.MySQL;

// ReSharper disable PossibleMultipleEnumeration
namespace RenvoVio.WorkflowServer
{
    public static partial class DatabaseOperations
    {
        internal static async Task<System.Collections.Generic.IEnumerable<RenvoVio.WorkflowServer.Model.User>> GetUsersWithCredentialsAsync(RenvoVio.Workflow.DbPersistence.MSSQLProvider provider)
        {
            // Declared outside the try so the finally block can reach it; if OpenConnection
            // throws, it stays null and nothing is disposed.
            Microsoft.Data.SqlClient.SqlConnection connection = null;
            try
            {
                connection = provider.OpenConnection();

                // Both reads share the one open connection, users first and then credentials.
                var users = await provider.WorkflowServerUser().GetAllAsync(connection).ConfigureAwait(false);
                var credentials = await provider.WorkflowServerUserCredential().SelectAllAsync(connection).ConfigureAwait(false);
                foreach (var credential in credentials)
                {
                    // Each credential triggers a linear search over users, so the cost grows with
                    // users times credentials. When no user matches, FirstOrDefault yields null
                    // and the null-forgiving operator only silences the compiler warning, so null
                    // is still passed on.
                    Model.Entity.WorkflowServerUserCredentialEntity.AddCredential(users.FirstOrDefault(u => u.Id == credential.UserId)!,credential);
                }

                // Returns the same user objects the credentials were attached to in the loop
                // above.
                return users;
            }
            finally
            {
                // Runs on success and on exception, so the connection is released either way.
                if (connection != null)
                    await connection.DisposeAsync();
            }
        }

        /// <summary>
        /// Same steps as the SQL Server overload, using a MySQL connection.
        /// </summary>
        internal static async Task<System.Collections.Generic.IEnumerable<RenvoVio.WorkflowServer.Model.User>> GetUsersWithCredentialsAsync(RenvoVio.Workflow.MySQL.MySQLProvider provider)
        {
            MySqlConnector.MySqlConnection connection = null;
            try
            {
                connection = provider.OpenConnection();

                var users = await provider.WorkflowServerUser().GetAllAsync(connection)
                    .ConfigureAwait(false);
                var credentials = await provider.WorkflowServerUserCredential().SelectAllAsync(connection)
                    .ConfigureAwait(false);
                foreach (var credential in credentials)
                {
                    Model.Entity.WorkflowServerUserCredentialEntity.AddCredential(
                        users.FirstOrDefault(u => u.Id == credential.UserId)!, credential);
                }

                return users;
            }
            finally
            {
                if (connection != null)
                    await connection.DisposeAsync();
            }
        }

        /// <summary>
        /// Same steps as the SQL Server overload, using an Oracle connection.
        /// </summary>
        internal static async Task<System.Collections.Generic.IEnumerable<RenvoVio.WorkflowServer.Model.User>> GetUsersWithCredentialsAsync(RenvoVio.Workflow.Oracle.OracleProvider provider)
        {
            Oracle.ManagedDataAccess.Client.OracleConnection connection = null;
            try
            {
                connection = provider.OpenConnection();

                var users = await provider.WorkflowServerUser().GetAllAsync(connection)
                    .ConfigureAwait(false);
                var credentials = await provider.WorkflowServerUserCredential().SelectAllAsync(connection)
                    .ConfigureAwait(false);
                foreach (var credential in credentials)
                {
                    Model.Entity.WorkflowServerUserCredentialEntity.AddCredential(
                        users.FirstOrDefault(u => u.Id == credential.UserId)!, credential);
                }

                return users;
            }
            finally
            {
                if (connection != null)
                    await connection.DisposeAsync();
            }
        }

        internal static async Task ApplyUserSyncAsync(RenvoVio.Workflow.MongoDB.MongoDBProvider provider, RenvoVio.WorkflowServer.OpenIddict.Sync.UserSync userSync)
        {
            var userCollection = provider.Store.GetCollection<Model.MongoDB.WorkflowServerUser>("WorkflowServerUser");
            var credentialCollection = provider.Store.GetCollection<Model.MongoDB.WorkflowServerUserCredential>("WorkflowServerUserCredential");

            // The session is disposed when the method exits; every write below is passed this
            // session so all of them join one transaction.
            using var session = provider.Store.Client.StartSession();
            session.StartTransaction();

            foreach (var user in userSync.UsersToUpdate)
            {
                // The stored document still holds the old lock, so the filter matches on it while
                // the new Guid is written. Example: stored Lock A; user.Lock becomes B; the
                // replace matches Id plus Lock A. If another writer already replaced it with Lock
                // C, nothing matches.
                var oldLock = user.Lock;
                user.Lock = Guid.NewGuid();
                var userModel = new Model.MongoDB.WorkflowServerUser
                {
                    Email = user.Email,
                    Phone = user.Phone,
                    Name = user.Name,
                    TenantId = user.TenantId,
                    Extensions = user.Extensions,
                    Id = user.Id,
                    Lock = user.Lock,
                    ExternalId = user.ExternalId,
                    IsLocked = user.IsLocked,
                    Roles = user.Roles
                };

                var result =
                    await userCollection
                        .ReplaceOneAsync(session, x => x.Id == user.Id && x.Lock == oldLock, userModel)
                        .ConfigureAwait(false);
                // Zero also results when no document has this Id. Note that user.Lock was already
                // changed in memory before the abort.
                if (result.ModifiedCount == 0)
                {
                    await session.AbortTransactionAsync().ConfigureAwait(false);
                    throw new Exception($"User {user.Id} was changed during user synchronization.");
                }
            }

            foreach (var credential in userSync.CredentialsToUpdate)
            {
                // Only the Login field is set. The result is not checked, so an Id with no stored
                // credential is skipped silently.
                await credentialCollection.UpdateOneAsync(session, x => x.Id == credential.Id,
                        Builders<Model.MongoDB.WorkflowServerUserCredential>.Update.Set(static x => x.Login,
                            credential.Login))
                    .ConfigureAwait(false);
            }

            foreach (var userModel in userSync.UsersToCreate)
            {
                // The insert copies contact, tenant, lock, external id and roles; Extensions and
                // IsLocked are not set on the new document.
                var user = new Model.MongoDB.WorkflowServerUser
                {
                    Email = userModel.Email,
                    Phone = userModel.Phone,
                    Name = userModel.Name,
                    TenantId = userModel.TenantId,
                    Id = userModel.Id,
                    Lock = userModel.Lock,
                    ExternalId = userModel.ExternalId,
                    Roles = userModel.Roles
                };

                await userCollection.InsertOneAsync(session, user).ConfigureAwait(false);

                // UserId and TenantId come from the new user document rather than from the
                // credential model, which ties each credential to the inserted user.
                var credentials = userModel.Credentials.Select(credential =>
                    new Model.MongoDB.WorkflowServerUserCredential
                    {
                        Id = credential.Id,
                        AuthType = credential.AuthType,
                        Login = credential.Login,
                        PasswordSalt = credential.PasswordSalt,
                        PasswordHash = credential.PasswordHash,
                        UserId = user.Id,
                        TenantId = user.TenantId,
                        ExternalProviderName = credential.ExternalProviderName
                    }
                ).ToList();

                // Skips the call for a user with no credentials, since InsertMany needs at least
                // one document.
                if (credentials.Any())
                {
                    await credentialCollection.InsertManyAsync(session, credentials).ConfigureAwait(false);
                }
            }

            // If any earlier await throws, this line is never reached and nothing is committed.
            await session.CommitTransactionAsync().ConfigureAwait(false);
        }
    }
}
