/*
 * Gives the workflow server one set of database calls for log filtering, log cleanup, credentials
 * and user lookups, whichever backend is configured. Each public method reads the runtime's
 * PersistenceProvider and pattern-matches it against five provider types (MSSQL, PostgreSQL,
 * MySQL, Oracle, MongoDB), then forwards to the overload for that type; any other provider throws.
 * The SQL overloads open or receive a connection and delegate to per-table helpers on the
 * provider, while the MongoDB overloads work directly on named collections. Credential inserts
 * build a storage record from a Credential plus the owning User's Id and TenantId, persist it, and
 * only then attach it to the in-memory User.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using MongoDB.Driver;
using MySqlConnector;
using Npgsql;
using RenvoVio.Logging;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.Workflow.MongoDB;
using RenvoVio.Workflow.MySQL;
using RenvoVio.Workflow.Oracle;
using RenvoVio.Workflow.PostgreSQL;
using Oracle.ManagedDataAccess.Client;
using RenvoVio.WorkflowServer.Logging;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Model.Entity;
using RenvoVio.WorkflowServer.Model.MongoDB;
using WorkflowServerLogs = RenvoVio.WorkflowServer.Model.MongoDB.WorkflowServerLogs;
using WorkflowServerUser = RenvoVio.WorkflowServer.Model.MongoDB.WorkflowServerUser;
using WorkflowServerUserCredential = RenvoVio.WorkflowServer.Model.MongoDB.WorkflowServerUserCredential;
using RenvoVio.WorkflowServer.Model.MSSQL;
using RenvoVio.WorkflowServer.Model.MySQL;
using RenvoVio.WorkflowServer.Model.Oracle;
using RenvoVio.WorkflowServer.Model.PostgreSQL;

namespace RenvoVio.WorkflowServer
{
    public static partial class DatabaseOperations
    {
        /// <summary>
        /// Narrows a log query by ANDing one Where clause per filter field that is set, and returns
        /// the composed query without executing it. Fields left unset add no clause, so an empty
        /// filter returns the query unchanged.
        /// </summary>
        private static IQueryable<WorkflowServerLogs> LogApplyFilter(IQueryable<WorkflowServerLogs> query, TableFilter filter)
        {
            // Null, empty or whitespace-only RuntimeId means no runtime restriction; otherwise the
            // match is exact equality.
            if (!string.IsNullOrWhiteSpace(filter.RuntimeId))
            {
                query = query.Where(x => x.RuntimeId == filter.RuntimeId);
            }

            if (!string.IsNullOrWhiteSpace(filter.MessageText))
            {
                // Both the search text and the stored message are lower-cased, so the substring
                // match ignores case: "Timeout" finds "request TIMEOUT expired".
                string msg = filter.MessageText.ToLower();
                query = query.Where(x => x.Message.ToLower().Contains(msg));
            }

            if (!string.IsNullOrWhiteSpace(filter.ExceptionText))
            {
                // Same case-insensitive substring rule as for the message, applied to the
                // Exception field.
                string exception = filter.ExceptionText.ToLower();
                query = query.Where(x => x.Exception.ToLower().Contains(exception));
            }

            // The lambda reads filter.From when the query runs, not when the clause is added, so
            // the filter object should not change between building and running the query.
            if (filter.From != null)
            {
                // The lower bound is inclusive: an entry stamped exactly at From is kept.
                query = query.Where(x => x.Timestamp >= filter.From.Value);
            }

            if (filter.To != null)
            {
                // The upper bound is also inclusive. With From and To both set, an entry is kept
                // only if From <= Timestamp <= To.
                query = query.Where(x => x.Timestamp <= filter.To.Value);
            }

            // Levels maps a level to a selected flag. The clause is added only when at least one
            // flag is true, so an empty map or all-false flags means every level is returned
            // rather than none.
            if (filter.Levels.Any(f => f.Value))
            {
                // Collects the selected keys into an array so the query tests membership against a
                // fixed set. For example, {Error: true, Info: false, Warning: true} gives [Error,
                // Warning], and Info entries are dropped.
                var levels = filter.Levels.Where(kvp => kvp.Value).Select(kvp => kvp.Key).ToArray();
                query = query.Where(x => levels.Contains(x.Level));
            }

            return query;
        }

        /// <summary>
        /// Removes old log entries through whichever backend the runtime uses. The switch picks the
        /// overload from the provider's runtime type; an unrecognised provider throws a plain
        /// Exception instead of returning a task.
        /// </summary>
        public static Task DeleteLogMessagesAsync(WorkflowRuntime wfruntime, DateTime dateTime)
        {
            var persistenceProvider = wfruntime.PersistenceProvider;

            return persistenceProvider switch
            {
                MSSQLProvider mssqlProvider => DeleteLogMessagesAsync(mssqlProvider, dateTime),
                MySQLProvider mySqlProvider => DeleteLogMessagesAsync(mySqlProvider, dateTime),
                PostgreSQLProvider pgProvider => DeleteLogMessagesAsync(pgProvider, dateTime),
                OracleProvider oracleProvider => DeleteLogMessagesAsync(oracleProvider, dateTime),
                MongoDBProvider mongoDBProvider => DeleteLogMessagesAsync(mongoDBProvider, dateTime),
                _ => throw new Exception("This provider is unsupported!")
            };
        }

        private static async Task DeleteLogMessagesAsync(MySQLProvider provider, DateTime dateTime)
        {
            // `await using` disposes the connection once the delete finishes or throws, so no
            // connection is left open on either path.
            await using var connection = provider.OpenConnection();
            // Which entries count as old is decided by the table helper's DeleteOldEntriesAsync;
            // this method only supplies the connection and the cutoff. ConfigureAwait(false)
            // avoids resuming on the caller's synchronization context.
            await
                provider.WorkflowServerLogs().DeleteOldEntriesAsync(connection, dateTime)
                    .ConfigureAwait(false);
        }

        private static async Task DeleteLogMessagesAsync(PostgreSQLProvider provider, DateTime dateTime)
        {
            await using var connection = provider.OpenConnection();
            await
                provider.WorkflowServerLogs().DeleteOldEntriesAsync(connection, dateTime)
                    .ConfigureAwait(false);
        }

        private static async Task DeleteLogMessagesAsync(MSSQLProvider provider, DateTime dateTime)
        {
            await using var connection = provider.OpenConnection();
            await
                provider.WorkflowServerLogs().DeleteOldEntriesAsync(connection, dateTime)
                    .ConfigureAwait(false);
        }

        private static async Task DeleteLogMessagesAsync(OracleProvider provider, DateTime dateTime)
        {
            await using var connection = provider.OpenConnection();
            await
                provider.WorkflowServerLogs().DeleteOldEntriesAsync(connection, dateTime)
                    .ConfigureAwait(false);
        }

        private static async Task DeleteLogMessagesAsync(MongoDBProvider provider, DateTime dateTime)
        {
            // The comparison is strict: an entry stamped exactly at dateTime survives, and
            // everything earlier is deleted in one DeleteMany call.
            await provider.Store.GetCollection<WorkflowServerLogs>("WorkflowServerLogs").DeleteManyAsync<WorkflowServerLogs>(x => x.Timestamp < dateTime).ConfigureAwait(false);
        }
        /// <summary>
        /// Stores a new credential for a user in the configured backend and dispatches by provider
        /// type, with unsupported providers throwing.
        /// </summary>
        public static Task AddUserCredentialAsync(WorkflowRuntime wfruntime, User user, Credential credential)
        {
            var persistenceProvider = wfruntime.PersistenceProvider;

            return persistenceProvider switch
            {
                MSSQLProvider mssqlProvider => AddUserCredentialAsync(mssqlProvider, user, credential),
                PostgreSQLProvider pgProvider => AddUserCredentialAsync(pgProvider, user, credential),
                MySQLProvider mySqlProvider => AddUserCredentialAsync(mySqlProvider, user, credential),
                OracleProvider oracleProvider => AddUserCredentialAsync(oracleProvider, user, credential),
                MongoDBProvider mongoDBProvider => AddUserCredentialAsync(mongoDBProvider, user, credential),
                _ => throw new Exception("This provider is unsupported!")
            };
        }
        /// <summary>
        /// The transaction is optional and defaults to null, so the insert can run alone or join a
        /// caller's transaction on the same connection.
        /// </summary>
        private static async Task AddUserCredentialAsync(MSSQLProvider provider, SqlConnection connection, User user, Credential credential, SqlTransaction transaction = null)
        {
            // Credential fields are copied across, but UserId and TenantId come from the user,
            // which ties the stored row to that user's tenant whatever the Credential object
            // holds.
            var userCredential = new WorkflowServerUserCredentialEntity
            {
                Id = credential.Id,
                AuthType = credential.AuthType,
                Login = credential.Login,
                PasswordSalt = credential.PasswordSalt,
                PasswordHash = credential.PasswordHash,
                UserId = user.Id,
                TenantId = user.TenantId,
                ExternalProviderName = credential.ExternalProviderName
            };

            // The insert comes before the in-memory update, so if it throws, the User object is
            // left without the new credential.
            await
                provider.WorkflowServerUserCredential().InsertAsync(connection, userCredential, transaction).ConfigureAwait(false);

            // Attaches the just-stored entity to the user so the caller sees it without reloading.
            WorkflowServerUserCredentialEntity.AddCredential(user, userCredential);
        }

        /// <summary>
        /// PostgreSQL version of the same steps: build the record from the credential and user,
        /// insert it on the given connection and optional transaction, then attach it to the user.
        /// </summary>
        private static async Task AddUserCredentialAsync(PostgreSQLProvider provider, NpgsqlConnection connection, User user, Credential credential, NpgsqlTransaction transaction = null)
        {
            var userCredential = new WorkflowServerUserCredentialEntity
            {
                Id = credential.Id,
                AuthType = credential.AuthType,
                Login = credential.Login,
                PasswordSalt = credential.PasswordSalt,
                PasswordHash = credential.PasswordHash,
                UserId = user.Id,
                TenantId = user.TenantId,
                ExternalProviderName = credential.ExternalProviderName
            };

            await
                provider.WorkflowServerUserCredential().InsertAsync(connection, userCredential, transaction).ConfigureAwait(false);

            WorkflowServerUserCredentialEntity.AddCredential(user, userCredential);
        }

        /// <summary>
        /// MySQL version with the same field mapping and the same order: insert first, then attach.
        /// </summary>
        private static async Task AddUserCredentialAsync(MySQLProvider provider, MySqlConnection connection, User user, Credential credential, MySqlTransaction transaction = null)
        {
            var userCredential = new WorkflowServerUserCredentialEntity
            {
                Id = credential.Id,
                AuthType = credential.AuthType,
                Login = credential.Login,
                PasswordSalt = credential.PasswordSalt,
                PasswordHash = credential.PasswordHash,
                UserId = user.Id,
                TenantId = user.TenantId,
                ExternalProviderName = credential.ExternalProviderName
            };

            await
                provider.WorkflowServerUserCredential().InsertAsync(connection, userCredential, transaction).ConfigureAwait(false);

            WorkflowServerUserCredentialEntity.AddCredential(user, userCredential);
        }

        /// <summary>
        /// Oracle version with the same field mapping and the same order: insert first, then
        /// attach.
        /// </summary>
        private static async Task AddUserCredentialAsync(OracleProvider provider, OracleConnection connection, User user, Credential credential, OracleTransaction transaction = null)
        {
            var userCredential = new WorkflowServerUserCredentialEntity
            {
                Id = credential.Id,
                AuthType = credential.AuthType,
                Login = credential.Login,
                PasswordSalt = credential.PasswordSalt,
                PasswordHash = credential.PasswordHash,
                UserId = user.Id,
                TenantId = user.TenantId,
                ExternalProviderName = credential.ExternalProviderName
            };

            await
                provider.WorkflowServerUserCredential().InsertAsync(connection, userCredential, transaction).ConfigureAwait(false);

            WorkflowServerUserCredentialEntity.AddCredential(user, userCredential);
        }

        /// <summary>
        /// Takes the collection rather than the provider, so the caller decides which collection is
        /// written.
        /// </summary>
        private static async Task AddUserCredentialAsync(IMongoCollection<WorkflowServerUserCredential> collection, User user, Credential credential)
        {
            // Builds the MongoDB document type, not the SQL entity, with the same field mapping as
            // the SQL overloads.
            var userCredential = new WorkflowServerUserCredential
            {
                Id = credential.Id,
                AuthType = credential.AuthType,
                Login = credential.Login,
                PasswordSalt = credential.PasswordSalt,
                PasswordHash = credential.PasswordHash,
                UserId = user.Id,
                TenantId = user.TenantId,
                ExternalProviderName = credential.ExternalProviderName
            };

            // InsertOneAsync runs before AddCredential, so a failed insert leaves the User
            // unchanged.
            await collection.InsertOneAsync(userCredential).ConfigureAwait(false);

            // Uses the MongoDB document type's own AddCredential, with an extra boolean argument
            // that the entity version does not take.
            WorkflowServerUserCredential.AddCredential(user, userCredential, true);
        }

        /// <summary>
        /// Deletes the user with the given id through the backend chosen by provider type;
        /// unsupported providers throw.
        /// </summary>
        public static Task DeleteUserAsync(WorkflowRuntime wfruntime, Guid id)
        {
            var persistenceProvider = wfruntime.PersistenceProvider;

            return persistenceProvider switch
            {
                MSSQLProvider mssqlProvider => DeleteUserAsync(mssqlProvider, id),
                PostgreSQLProvider pgProvider => DeleteUserAsync(pgProvider, id),
                MySQLProvider mySqlProvider => DeleteUserAsync(mySqlProvider, id),
                OracleProvider oracleProvider => DeleteUserAsync(oracleProvider, id),
                MongoDBProvider mongoDBProvider => DeleteUserAsync(mongoDBProvider, id),
                _ => throw new Exception("This provider is unsupported!")
            };
        }

        /// <summary>
        /// Adds a role, scoped by tenantId, to the user with the given id and returns that user,
        /// dispatched by provider type.
        /// </summary>
        public static Task<User> AddUserToRoleAsync(WorkflowRuntime wfruntime, Guid id, string roleName, string tenantId)
        {
            var persistenceProvider = wfruntime.PersistenceProvider;

            return persistenceProvider switch
            {
                MSSQLProvider mssqlProvider => AddUserToRoleAsync(mssqlProvider, id, roleName, tenantId),
                PostgreSQLProvider pgProvider => AddUserToRoleAsync(pgProvider, id, roleName, tenantId),
                MySQLProvider mySqlProvider => AddUserToRoleAsync(mySqlProvider, id, roleName, tenantId),
                OracleProvider oracleProvider => AddUserToRoleAsync(oracleProvider, id, roleName, tenantId),
                MongoDBProvider mongoDBProvider => AddUserToRoleAsync(mongoDBProvider, id, roleName, tenantId),
                _ => throw new Exception("This provider is unsupported!")
            };
        }


        /// <summary>
        /// Mirror of AddUserToRoleAsync: removes the tenant-scoped role and returns the user,
        /// dispatched the same way.
        /// </summary>
        public static Task<User> RemoveUserFromRoleAsync(WorkflowRuntime wfruntime, Guid id, string roleName, string tenantId)
        {
            var persistenceProvider = wfruntime.PersistenceProvider;

            return persistenceProvider switch
            {
                MSSQLProvider mssqlProvider => RemoveUserFromRoleAsync(mssqlProvider, id, roleName, tenantId),
                PostgreSQLProvider pgProvider => RemoveUserFromRoleAsync(pgProvider, id, roleName, tenantId),
                MySQLProvider mySqlProvider => RemoveUserFromRoleAsync(mySqlProvider, id, roleName, tenantId),
                OracleProvider oracleProvider => RemoveUserFromRoleAsync(oracleProvider, id, roleName, tenantId),
                MongoDBProvider mongoDBProvider => RemoveUserFromRoleAsync(mongoDBProvider, id, roleName, tenantId),
                _ => throw new Exception("This provider is unsupported!")
            };
        }

        /// <summary>
        /// Loads a user by id and returns null when the user is not found, at least on the MongoDB
        /// path shown below. loadCredentials defaults to false so plain lookups skip the second
        /// query. For MongoDB the id becomes a predicate, so the same overload can serve other
        /// lookups.
        /// </summary>
        public static Task<User?> GetUserAsync(WorkflowRuntime wfruntime, Guid id, bool loadCredentials = false)
        {
            var persistenceProvider = wfruntime.PersistenceProvider;

            return persistenceProvider switch
            {
                MSSQLProvider mssqlProvider => GetUserAsync(mssqlProvider, id, loadCredentials),
                PostgreSQLProvider pgProvider => GetUserAsync(pgProvider, id, loadCredentials),
                MySQLProvider mySqlProvider => GetUserAsync(mySqlProvider, id, loadCredentials),
                OracleProvider oracleProvider => GetUserAsync(oracleProvider, id, loadCredentials),
                MongoDBProvider mongoDBProvider => GetUserAsync(mongoDBProvider, x => x.Id == id, loadCredentials),
                _ => throw new Exception("This provider is unsupported!")
            };
        }

        /// <summary>
        /// Takes a predicate on the stored document and returns the first match mapped to User, or
        /// null when nothing matches.
        /// </summary>
        private static async Task<User?> GetUserAsync(MongoDBProvider provider, Expression<Func<WorkflowServerUser, bool>> filter, bool loadCredentials = false)
        {
            // Project applies WorkflowServerUser.GetModelExpression to turn the matching document
            // into the returned User, and FirstOrDefaultAsync yields null when there is no match.
            var result = await
                provider.Store.GetCollection<WorkflowServerUser>("WorkflowServerUser").Find(filter)
                    .Project(WorkflowServerUser.GetModelExpression).FirstOrDefaultAsync().ConfigureAwait(false);

            // Credentials are fetched only when requested and a user was found, which avoids a
            // second query for missing users.
            if (loadCredentials && result != null)
            {
                // Every credential document whose UserId equals the loaded user's Id is read into
                // memory in one query.
                var credentials = await
                    provider.Store.GetCollection<WorkflowServerUserCredential>("WorkflowServerUserCredential").Find(x => x.UserId == result.Id).ToListAsync().ConfigureAwait(false);
                foreach (var cred in credentials)
                {
                    // Attaches each stored credential to the returned User in the order the query
                    // returned them; with no matches the user keeps no attached credentials from
                    // this step.
                    WorkflowServerUserCredential.AddCredential(result, cred, true);
                }
            }

            return result;
        }
    }
}
