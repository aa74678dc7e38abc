/*
 * Routes user lookups, listings and saves from a WorkflowRuntime to the code for its persistence
 * provider. Every public extension method switches on the runtime's provider type, matching MSSQL,
 * PostgreSQL, MySQL, Oracle and MongoDB, and passes its arguments to a helper for that store. Any
 * other provider, or none, ends in an exception. The matched pattern variable has the concrete
 * provider type, so calls that share a name bind to the overload for that store. For MongoDB,
 * lookups by credential go through one shared helper that finds a credential document first and
 * then loads the user it belongs to.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.Workflow.MongoDB;
using RenvoVio.Workflow.MySQL;
using RenvoVio.Workflow.Oracle;
using RenvoVio.Workflow.PostgreSQL;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Model.MongoDB;
using RenvoVio.WorkflowServer.Model.Users;
using MongoDB.Driver;

namespace RenvoVio.WorkflowServer
{
    public static partial class DatabaseOperations
    {
        public static Task<WorkflowServer.Model.User> GetUserByLoginAsync(this WorkflowRuntime wfruntime,
            string login,
            string tenantId)
        {
            // A null provider matches no type pattern, so it falls to the default branch and
            // throws this exception rather than a null reference error.
            switch (wfruntime.PersistenceProvider as IPersistenceProvider)
            {
                case MSSQLProvider provider:
                    // Each SQL store has its own helper that takes login and tenant, while the
                    // MongoDB branch builds its filter inline.
                    return GetUserByCredentialLoginFromMSSQL(provider, login, tenantId);

                case PostgreSQLProvider provider:
                    return GetUserByCredentialLoginFromPostgreSQL(provider, login, tenantId);

                case MySQLProvider provider:
                    return GetUserByCredentialLoginFromMySQL(provider, login, tenantId);

                case OracleProvider provider:
                    return GetUserByCredentialLoginFromOracle(provider, login, tenantId);

                case MongoDBProvider provider:
                    // The inline filter needs both login and tenant to match exactly, so a login
                    // registered under a different tenant is not found.
                    return GetUserByCredentialAsync(provider, x => x.Login == login && x.TenantId == tenantId);

                default:
                    throw new Exception("This provider is unsupported!");
            }
        }

        /// <summary>
        /// Two-step MongoDB lookup: the first credential that matches the filter decides which user
        /// is loaded, and that credential is then attached to the returned model. Returns null when
        /// no credential matches, and in that case the users collection is never queried.
        /// </summary>
        private static async Task<WorkflowServer.Model.User> GetUserByCredentialAsync(MongoDBProvider provider,
            System.Linq.Expressions.Expression<Func<WorkflowServerUserCredential, bool>> filter)
        {
            // The user collection handle is taken first but is only queried once a matching
            // credential has been found.
            var userCollection = provider.Store.GetCollection<WorkflowServerUser>("WorkflowServerUser");

            // Only the first matching credential is used. If several match, the one that wins
            // depends on the order in which the server returns them.
            var credential = await provider.Store.GetCollection<WorkflowServerUserCredential>("WorkflowServerUserCredential").Find(filter).FirstOrDefaultAsync().ConfigureAwait(false);
            if (credential == null)
            {
                // No credential means no user, and returning early avoids reading
                // credential.UserId on a null value below.
                return default;
            }

            // Joins on the credential's UserId and projects the stored document straight into the
            // model type through GetModelExpression, so the mapping runs as part of the query
            // instead of after loading.
            var user = await userCollection.Find(x => x.Id == credential.UserId).Project<WorkflowServerUser, WorkflowServerUser, WorkflowServer.Model.User>(WorkflowServerUser.GetModelExpression).FirstOrDefaultAsync().ConfigureAwait(false);

            // The projected model is built from the user document alone, so the matched credential
            // is attached here before the model is returned.
            WorkflowServerUserCredential.AddCredential(user, credential, false);

            return user;
        }

        public static Task<WorkflowServer.Model.User> GetUserByExternalLoginAsync(this WorkflowRuntime wfruntime,
            string login, string externalProviderName, string tenantId)
        {
            switch (wfruntime.PersistenceProvider as IPersistenceProvider)
            {
                case MSSQLProvider provider:
                    return GetUserByCredentialExternalNameFromMSSQL(provider, login, externalProviderName, tenantId);

                case PostgreSQLProvider provider:
                    return GetUserByCredentialExternalNameFromPostgreSQL(provider, login, externalProviderName, tenantId);

                case MySQLProvider provider:
                    return GetUserByCredentialExternalNameFromMySQL(provider, login, externalProviderName, tenantId);

                case OracleProvider provider:
                    return GetUserByCredentialExternalNameFromOracle(provider, login, externalProviderName, tenantId);

                case MongoDBProvider provider:
                    // The filter also matches on the external provider name, so the same login
                    // registered through two providers resolves to separate credentials.
                    return GetUserByCredentialAsync(provider, x => x.Login == login && x.ExternalProviderName == externalProviderName && x.TenantId == tenantId);

                default:
                    throw new Exception("This provider is unsupported!");
            }
        }

        public static Task<WorkflowServer.Model.User> GetUserByEmailAsync(this WorkflowRuntime wfruntime, string email,
            string tenantId = null)
        {
            switch (wfruntime.PersistenceProvider as IPersistenceProvider)
            {
                case MSSQLProvider provider:
                    return FindUserByEmailFromMSSQL(provider, email, tenantId);

                case PostgreSQLProvider provider:
                    return FindUserByEmailFromPostgreSQL(provider, email, tenantId);

                case MySQLProvider provider:
                    return FindUserByEmailFromMySQL(provider, email, tenantId);

                case OracleProvider provider:
                    return FindUserByEmailFromOracle(provider, email, tenantId);

                case MongoDBProvider provider:
                    // TenantId is compared as a literal value, so the default null tenant does not
                    // mean any tenant. It matches users whose stored tenant is null.
                    return GetUserAsync(provider, x => x.Email == email && x.TenantId == tenantId, false);

                default:
                    throw new Exception("This provider is unsupported!");
            }
        }

        public static Task<EntriesPage<UserEditModel>> GetUsersForAdminAsync(this WorkflowRuntime wfruntime,
            UserRequest userRequest)
        {
            switch (wfruntime.PersistenceProvider as IPersistenceProvider)
            {
                case MSSQLProvider provider:
                    return GetUsersPageFromMSSQL(provider, userRequest);

                case PostgreSQLProvider provider:
                    return GetUsersPageFromPostgreSQL(provider, userRequest);

                case MySQLProvider provider:
                    return GetUsersPageFromMySQL(provider, userRequest);

                case OracleProvider provider:
                    // Oracle uses the GetUserEditModelsAsync name, as MongoDB does, instead of a
                    // GetUsersPageFrom helper. The two calls still bind to different overloads
                    // through the type of the pattern variable.
                    return GetUserEditModelsAsync(provider, userRequest);

                case MongoDBProvider provider:
                    return GetUserEditModelsAsync(provider, userRequest);

                default:
                    throw new Exception("This provider is unsupported!");
            }
        }

        public static Task<UserEditModel> GetUserEditModelAsync(this WorkflowRuntime wfruntime, Guid id)
        {
            switch (wfruntime.PersistenceProvider as IPersistenceProvider)
            {
                case MSSQLProvider provider:
                    // The branches repeat the same call text, but provider has a different static
                    // type in each case, so each call binds at compile time to the overload for
                    // that store.
                    return GetUserEditModelAsync(provider, id);

                case PostgreSQLProvider provider:
                    return GetUserEditModelAsync(provider, id);

                case MySQLProvider provider:
                    return GetUserEditModelAsync(provider, id);

                case OracleProvider provider:
                    return GetUserEditModelAsync(provider, id);

                case MongoDBProvider provider:
                    return GetUserEditModelAsync(provider, id);

                default:
                    throw new Exception("This provider is unsupported!");
            }
        }

        public static Task<EntriesPage<WorkflowServer.Model.User>> GetUsersAsync(this WorkflowRuntime wfruntime,
            UserRequest userRequest)
        {
            switch (wfruntime.PersistenceProvider as IPersistenceProvider)
            {
                case MSSQLProvider provider:
                    return GetUsersAsync(provider, userRequest);

                case PostgreSQLProvider provider:
                    return GetUsersAsync(provider, userRequest);

                case MySQLProvider provider:
                    return GetUsersAsync(provider, userRequest);

                case OracleProvider provider:
                    return GetUsersAsync(provider, userRequest);

                case MongoDBProvider provider:
                    return GetUsersAsync(provider, userRequest);

                default:
                    throw new Exception("This provider is unsupported!");
            }
        }

        /// <summary>
        /// Overload of the paged GetUsersAsync that takes a UserFilter instead of a UserRequest and
        /// returns a plain array instead of an EntriesPage.
        /// </summary>
        public static Task<WorkflowServer.Model.User[]> GetUsersAsync(this WorkflowRuntime wfruntime,
            UserFilter filter)
        {
            switch (wfruntime.PersistenceProvider as IPersistenceProvider)
            {
                case MSSQLProvider provider:
                    return GetUsersAsync(provider, filter);

                case PostgreSQLProvider provider:
                    return GetUsersAsync(provider, filter);

                case MySQLProvider provider:
                    return GetUsersAsync(provider, filter);

                case OracleProvider provider:
                    return GetUsersAsync(provider, filter);

                case MongoDBProvider provider:
                    return GetUsersAsync(provider, filter);

                default:
                    throw new Exception("This provider is unsupported!");
            }
        }

        public static Task<WorkflowServer.Model.User> UpdateUserAsync(this WorkflowRuntime wfruntime, UserEditModel form)
        {
            switch (wfruntime.PersistenceProvider as IPersistenceProvider)
            {
                case MSSQLProvider provider:
                    // Passing false to the shared UpdateUserAsync helper is the only difference
                    // from CreateUserAsync, which passes true with the same form type.
                    return UpdateUserAsync(provider, form, false);

                case PostgreSQLProvider provider:
                    return UpdateUserAsync(provider, form, false);

                case MySQLProvider provider:
                    return UpdateUserAsync(provider, form, false);

                case OracleProvider provider:
                    return UpdateUserAsync(provider, form, false);

                case MongoDBProvider provider:
                    return UpdateUserAsync(provider, form, false);

                default:
                    throw new Exception("This provider is unsupported!");
            }
        }

        public static Task<WorkflowServer.Model.User> CreateUserAsync(this WorkflowRuntime wfruntime,
            UserEditModel form)
        {
            switch (wfruntime.PersistenceProvider as IPersistenceProvider)
            {
                case MSSQLProvider provider:
                    // Creation reuses the update helper with the flag set to true, so create and
                    // edit share one path per store and differ only by this argument.
                    return UpdateUserAsync(provider, form, true);

                case PostgreSQLProvider provider:
                    return UpdateUserAsync(provider, form, true);

                case MySQLProvider provider:
                    return UpdateUserAsync(provider, form, true);

                case OracleProvider provider:
                    return UpdateUserAsync(provider, form, true);

                case MongoDBProvider provider:
                    return UpdateUserAsync(provider, form, true);

                default:
                    throw new Exception("This provider is unsupported!");
            }
        }
    }
}
