/*
 * Writes a prepared user synchronization to PostgreSQL in one transaction on one connection. It
 * updates existing users with a lock check, then updates credential logins, then inserts new users
 * with their credentials. If any user update fails its check, everything rolls back and an
 * exception is thrown. The commit runs only after all three phases finish.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using MongoDB.Driver;
using MongoDB.Bson;
using Newtonsoft.Json;
using Npgsql;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Oracle.ManagedDataAccess.Client;
using RenvoVio.Workflow.Core.Entities;
using RenvoVio.Workflow.Core.Logging;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.PostgreSQL;
using RenvoVio.Workflow.MongoDB;
using RenvoVio.Workflow.MSSQL;
using RenvoVio.Workflow.Oracle;
using RenvoVio.Logging.Database;
using RenvoVio.Workflow.MySQL;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Model.Entity;
using RenvoVio.WorkflowServer.Model.MongoDB;
using RenvoVio.WorkflowServer.Model.Users;
using RenvoVio.WorkflowServer.OpenIddict;
using RenvoVio.WorkflowServer.OpenIddict.Sync;
using RenvoVio.WorkflowServer.Model.PostgreSQL;


namespace RenvoVio.WorkflowServer
{
    public static partial class DatabaseOperations
    {

        private static async Task PostgreSQLUserSyncApplyAsync(this PostgreSQLProvider provider, UserSync userSync)
        {
            await using var connection = provider.OpenConnection();
            await using var transaction = connection.BeginTransaction();

            foreach (var user in userSync.UsersToUpdate)
            {
                // The old lock value is kept so the update can match the row as it was read, while
                // the user object itself gets a new Guid.
                var lockOld=user.Lock;
                user.Lock = Guid.NewGuid();
                // Zero affected rows is read as the user having changed since it was loaded.
                if (await provider.WorkflowServerUser().UpdateUserAsync(connection, user, lockOld, transaction).ConfigureAwait(false) == 0) {
                    transaction.Rollback();
                    throw new Exception($"User {user.Id} was changed during user synchronization.");
                }
            }

            // Credential updates have no lock check, and their result is ignored.
            foreach (var credential in userSync.CredentialsToUpdate)
            { 
                await provider.WorkflowServerUserCredential().UpdateLoginAsync(connection, credential, transaction).ConfigureAwait(false);
            }

            foreach (var user in userSync.UsersToCreate)
            {
                // Roles are stored as a JSON string, and the sync's own Lock value is stored
                // unchanged.
                var serverUser = new WorkflowServerUserEntity()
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

                await provider.WorkflowServerUser().InsertAsync(connection, serverUser, transaction).ConfigureAwait(false);
                // Credentials are inserted only after their user row, and they take UserId and
                // TenantId from serverUser.
                foreach (var credential in user.Credentials) {
                    var cred = new WorkflowServerUserCredentialEntity() {
                        Id = credential.Id,
                        AuthType = credential.AuthType,
                        Login = credential.Login,
                        PasswordSalt = credential.PasswordSalt,
                        PasswordHash = credential.PasswordHash,
                        UserId = serverUser.Id,
                        TenantId = serverUser.TenantId,
                        ExternalProviderName = credential.ExternalProviderName
                    };

                    await provider.WorkflowServerUserCredential().InsertAsync(connection, cred, transaction).ConfigureAwait(false);
                }
            }
            
            // If an exception escapes before this line, the uncommitted transaction is rolled back
            // when it is disposed.
            transaction.Commit();
        }




    }   
}
