/*
 * Finds workflow-server users by credential login, by external-provider login or by email, and
 * builds paged user lists, with one copy of each operation per database provider (MSSQL,
 * PostgreSQL, MySQL and Oracle, plus paging for the first three). Each method opens its own
 * connection from the provider and runs every query on that one connection. Credential lookups
 * find the credential row first, then load the user it points to and attach the credential to that
 * user. Paging counts matching users first, loads the page only when that count is positive, then
 * fetches credentials for all users on the page in one call and attaches them grouped by user id.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Model.MSSQL;
using RenvoVio.WorkflowServer.Model.Users;
using RenvoVio.WorkflowServer.Model.Entity;
using RenvoVio.WorkflowServer.Model.PostgreSQL;
using RenvoVio.WorkflowServer.Model.Oracle;
using RenvoVio.Workflow.PostgreSQL;
using RenvoVio.Workflow.Oracle;
using RenvoVio.Workflow.MySQL;
using RenvoVio.WorkflowServer.Model.MySQL;

namespace RenvoVio.WorkflowServer
{
    public static partial class DatabaseOperations
    {
        /// <summary>
        /// Returns null when no credential matches the login within the tenant; otherwise returns
        /// the credential's user with that credential attached.
        /// </summary>
        internal static async Task<User> GetUserByCredentialLoginFromMSSQL(MSSQLProvider provider, string login, string tenantId)
        {
            // The await using disposes the connection when the method returns, including on the
            // early null return.
            await using var connection = provider.OpenConnection();

            // The credential is looked up first because only it carries the UserId that the user
            // query needs.
            var credential = await provider.WorkflowServerUserCredential().GetCredentialByLoginAsync(connection, login, tenantId).ConfigureAwait(false);
            if (credential == null)
                return null;

            // Runs on the same open connection as the credential query, so each lookup uses one
            // connection rather than two.
            var user = await provider.WorkflowServerUser().GetUserAsync(connection, credential.UserId).ConfigureAwait(false);

            // Attaches the credential just read to the loaded user, so callers get the user and
            // its matching credential from a single call.
            WorkflowServerUserCredentialEntity.AddCredential(user, credential);
            return user;

        }

        /// <summary>
        /// PostgreSQL copy of the MSSQL login lookup, with the same steps, order and null result
        /// when no credential matches.
        /// </summary>
        internal static async Task<User> GetUserByCredentialLoginFromPostgreSQL(PostgreSQLProvider provider, string login, string tenantId)
        {
            await using var connection = provider.OpenConnection();

            var credential = await provider.WorkflowServerUserCredential().GetCredentialByLoginAsync(connection, login, tenantId).ConfigureAwait(false);
            if (credential == null)
                return null;

            var user = await provider.WorkflowServerUser().GetUserAsync(connection, credential.UserId).ConfigureAwait(false);

            WorkflowServerUserCredentialEntity.AddCredential(user, credential);
            return user;

        }

        /// <summary>
        /// MySQL copy of the login lookup; it behaves like the MSSQL version step for step.
        /// </summary>
        internal static async Task<User> GetUserByCredentialLoginFromMySQL(MySQLProvider provider, string login, string tenantId)
        {
            await using var connection = provider.OpenConnection();

            var credential = await provider.WorkflowServerUserCredential().GetCredentialByLoginAsync(connection, login, tenantId).ConfigureAwait(false);
            if (credential == null)
                return null;

            var user = await provider.WorkflowServerUser().GetUserAsync(connection, credential.UserId).ConfigureAwait(false);

            WorkflowServerUserCredentialEntity.AddCredential(user, credential);
            return user;

        }

        /// <summary>
        /// Oracle copy of the login lookup; it behaves like the MSSQL version step for step.
        /// </summary>
        internal static async Task<User> GetUserByCredentialLoginFromOracle(OracleProvider provider, string login, string tenantId)
        {
            await using var connection = provider.OpenConnection();

            var credential = await provider.WorkflowServerUserCredential().GetCredentialByLoginAsync(connection, login, tenantId).ConfigureAwait(false);
            if (credential == null)
                return null;

            var user = await provider.WorkflowServerUser().GetUserAsync(connection, credential.UserId).ConfigureAwait(false);

            WorkflowServerUserCredentialEntity.AddCredential(user, credential);
            return user;

        }

        /// <summary>
        /// The credential must match the login, the external provider name and the tenant together,
        /// so the same login under two providers resolves to different credentials.
        /// </summary>
        internal static async Task<User> GetUserByCredentialExternalNameFromMSSQL(MSSQLProvider provider, string login, string externalProviderName, string tenantId)
        {
            await using var connection = provider.OpenConnection();

            // A null result here means no external credential matched, and the method returns null
            // without querying users.
            var credential = await provider.WorkflowServerUserCredential().GetExternalCredentialByLoginAsync(connection, login, externalProviderName, tenantId).ConfigureAwait(false);
            if (credential == null)
                return null;

            var user = await provider.WorkflowServerUser().GetUserAsync(connection, credential.UserId).ConfigureAwait(false);

            // Only the external credential that matched is attached, not every credential the user
            // may have.
            WorkflowServerUserCredentialEntity.AddCredential(user, credential);
            return user;
        }

        /// <summary>
        /// PostgreSQL copy of the external-login lookup, in the same order as the MSSQL version.
        /// </summary>
        internal static async Task<User> GetUserByCredentialExternalNameFromPostgreSQL(PostgreSQLProvider provider, string login, string externalProviderName, string tenantId)
        {
            await using var connection = provider.OpenConnection();

            var credential = await provider.WorkflowServerUserCredential().GetExternalCredentialByLoginAsync(connection, login, externalProviderName, tenantId).ConfigureAwait(false);
            if (credential == null)
                return null;

            var user = await provider.WorkflowServerUser().GetUserAsync(connection, credential.UserId).ConfigureAwait(false);

            WorkflowServerUserCredentialEntity.AddCredential(user, credential);
            return user;
        }

        /// <summary>
        /// MySQL copy of the external-login lookup, in the same order as the MSSQL version.
        /// </summary>
        internal static async Task<User> GetUserByCredentialExternalNameFromMySQL(MySQLProvider provider, string login, string externalProviderName, string tenantId)
        {
            await using var connection = provider.OpenConnection();

            var credential = await provider.WorkflowServerUserCredential().GetExternalCredentialByLoginAsync(connection, login, externalProviderName, tenantId).ConfigureAwait(false);
            if (credential == null)
                return null;

            var user = await provider.WorkflowServerUser().GetUserAsync(connection, credential.UserId).ConfigureAwait(false);

            WorkflowServerUserCredentialEntity.AddCredential(user, credential);
            return user;
        }

        /// <summary>
        /// Oracle copy of the external-login lookup, in the same order as the MSSQL version.
        /// </summary>
        internal static async Task<User> GetUserByCredentialExternalNameFromOracle(OracleProvider provider, string login, string externalProviderName, string tenantId)
        {
            await using var connection = provider.OpenConnection();

            var credential = await provider.WorkflowServerUserCredential().GetExternalCredentialByLoginAsync(connection, login, externalProviderName, tenantId).ConfigureAwait(false);
            if (credential == null)
                return null;

            var user = await provider.WorkflowServerUser().GetUserAsync(connection, credential.UserId).ConfigureAwait(false);

            WorkflowServerUserCredentialEntity.AddCredential(user, credential);
            return user;
        }

        /// <summary>
        /// Passes tenantId through unchanged, including its default of null, and attaches no
        /// credentials, unlike the lookups above.
        /// </summary>
        internal static async Task<User> FindUserByEmailFromMSSQL(MSSQLProvider provider, string email, string tenantId = null)
        {
            await using var connection = provider.OpenConnection();

            return await provider.WorkflowServerUser().GetUserByEmailAsync(connection, email, tenantId).ConfigureAwait(false);
        }

        /// <summary>
        /// PostgreSQL copy of the email lookup.
        /// </summary>
        internal static async Task<User> FindUserByEmailFromPostgreSQL(PostgreSQLProvider provider, string email, string tenantId = null)
        {
            await using var connection = provider.OpenConnection();

            return await provider.WorkflowServerUser().GetUserByEmailAsync(connection, email, tenantId).ConfigureAwait(false);
        }

        /// <summary>
        /// MySQL copy of the email lookup.
        /// </summary>
        internal static async Task<User> FindUserByEmailFromMySQL(MySQLProvider provider, string email, string tenantId = null)
        {
            await using var connection = provider.OpenConnection();

            return await provider.WorkflowServerUser().GetUserByEmailAsync(connection, email, tenantId).ConfigureAwait(false);
        }

        /// <summary>
        /// Oracle copy of the email lookup.
        /// </summary>
        internal static async Task<User> FindUserByEmailFromOracle(OracleProvider provider, string email, string tenantId = null)
        {
            await using var connection = provider.OpenConnection();

            return await provider.WorkflowServerUser().GetUserByEmailAsync(connection, email, tenantId).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds one page of users plus the total count and page count; userRequest supplies both
        /// the filter and the PageSize used below.
        /// </summary>
        internal static async Task<EntriesPage<UserEditModel>> GetUsersPageFromMSSQL(MSSQLProvider provider, UserRequest userRequest)
        {
            await using var connection = provider.OpenConnection();

            var result = new EntriesPage<UserEditModel>();
            // Counting first lets the method skip both the page query and the credential query
            // when nothing matches; in that case Entries is never assigned here.
            var usersCount = await provider.WorkflowServerUser().GetUserCountAsync(connection, userRequest).ConfigureAwait(false);
            if (usersCount > 0)
            {
                var users = await provider.WorkflowServerUser().GetUsersAsync(connection, userRequest).ConfigureAwait(false);

                // Maps each loaded user to an edit model, in the order the page query returned
                // them.
                var userModels = users.Select(WorkflowServerUserEntity.GetEditModel).ToArray();
                // The page can still be empty when the count is positive, for example when the
                // requested page lies past the last one, and the credential query is skipped then.
                if (userModels.Length > 0)
                {
                    // Loads credentials for every user on the page in one query, then groups them
                    // by UserId so each user's credentials are attached together.
                    var cGroups = (await provider.WorkflowServerUserCredential().LoadCredentialsAsync(connection, users.Select(x => x.Id)).ConfigureAwait(false))
                        .GroupBy(c => c.UserId);

                    foreach (var group in cGroups)
                    {
                        // Finds the matching model by a linear search per group, so a page of n
                        // users with g credential groups costs about n times g comparisons.
                        WorkflowServerUserCredentialEntity.AddCredentials(userModels.FirstOrDefault(u => u.Id == group.Key), group);
                    }
                }

                // Assigned inside the count check, so Entries is left untouched when the count is
                // zero.
                result.Entries = userModels.ToList();
            }

            // Count is the total number of matching users across all pages, not the number of
            // entries on this page.
            result.Count = usersCount;
            // Ceiling division: with 25 users and PageSize 10, (25 + 9) / 10 = 3 pages, and a
            // count of 0 gives 0. PageSize must be positive, because zero throws
            // DivideByZeroException.
            result.PagesCount = (usersCount + userRequest.PageSize - 1) / userRequest.PageSize;

            return result;
        }

        /// <summary>
        /// PostgreSQL copy of the MSSQL paging method, with the same count-first order and page
        /// arithmetic.
        /// </summary>
        internal static async Task<EntriesPage<UserEditModel>> GetUsersPageFromPostgreSQL(PostgreSQLProvider provider, UserRequest userRequest)
        {
            await using var connection = provider.OpenConnection();

            var result = new EntriesPage<UserEditModel>();
            var usersCount = await provider.WorkflowServerUser().GetUserCountAsync(connection, userRequest).ConfigureAwait(false);
            if (usersCount > 0)
            {
                var users = await provider.WorkflowServerUser().GetUsersAsync(connection, userRequest).ConfigureAwait(false);

                var userModels = users.Select(WorkflowServerUserEntity.GetEditModel).ToArray();
                if (userModels.Length > 0)
                {
                    // Same single credential query for all page users as in the MSSQL version,
                    // grouped by UserId.
                    var cGroups = (await provider.WorkflowServerUserCredential().LoadCredentialsAsync(connection, users.Select(x => x.Id)).ConfigureAwait(false))
                        .GroupBy(c => c.UserId);

                    foreach (var group in cGroups)
                    {
                        WorkflowServerUserCredentialEntity.AddCredentials(userModels.FirstOrDefault(u => u.Id == group.Key), group);
                    }
                }

                result.Entries = userModels.ToList();
            }

            result.Count = usersCount;
            // Same ceiling division as the MSSQL version: for example 25 users at PageSize 10
            // gives 3 pages.
            result.PagesCount = (usersCount + userRequest.PageSize - 1) / userRequest.PageSize;

            return result;

        }

        /// <summary>
        /// MySQL copy of the paging method, with the same count-first order and page arithmetic.
        /// </summary>
        internal static async Task<EntriesPage<UserEditModel>> GetUsersPageFromMySQL(MySQLProvider provider, UserRequest userRequest)
        {
            await using var connection = provider.OpenConnection();

            var result = new EntriesPage<UserEditModel>();
            var usersCount = await provider.WorkflowServerUser().GetUserCountAsync(connection, userRequest).ConfigureAwait(false);
            if (usersCount > 0)
            {
                var users = await provider.WorkflowServerUser().GetUsersAsync(connection, userRequest).ConfigureAwait(false);

                var userModels = users.Select(WorkflowServerUserEntity.GetEditModel).ToArray();
                if (userModels.Length > 0)
                {
                    // Loads the credentials for every user on the page in one query and groups
                    // them by UserId before attaching.
                    var cGroups = (await provider.WorkflowServerUserCredential().LoadCredentialsAsync(connection, users.Select(x => x.Id)).ConfigureAwait(false))
                        .GroupBy(c => c.UserId);

                    foreach (var group in cGroups)
                    {
                        WorkflowServerUserCredentialEntity.AddCredentials(userModels.FirstOrDefault(u => u.Id == group.Key), group);
                    }
                }

                result.Entries = userModels.ToList();
            }

            result.Count = usersCount;
            // Ceiling division of the total count by PageSize, so a partly filled last page still
            // counts as a page.
            result.PagesCount = (usersCount + userRequest.PageSize - 1) / userRequest.PageSize;

            return result;

        }

    }
}
