/*
 * Reads users and their credentials for paged lists and single-user edit views, with one overload
 * per storage provider (MSSQL, PostgreSQL, MySQL, Oracle, MongoDB). The SQL overloads open one
 * connection per call and reuse it for the count, page and credential queries, then dispose it
 * when the method returns. The list methods count matching users first and only fetch a page when
 * that count is positive. They then map the stored entities to models and load the credentials for
 * the whole page in one query, attaching them to each model by user id. The MongoDB overloads read
 * the named collections directly and page through the driver's Skip and Limit.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Driver;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.Workflow.MongoDB;
using RenvoVio.Workflow.MySQL;
using RenvoVio.Workflow.Oracle;
using RenvoVio.Workflow.PostgreSQL;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Model.Entity;
using RenvoVio.WorkflowServer.Model.MongoDB;
using WorkflowServerUser = RenvoVio.WorkflowServer.Model.MongoDB.WorkflowServerUser;
using WorkflowServerUserCredential = RenvoVio.WorkflowServer.Model.MongoDB.WorkflowServerUserCredential;
using RenvoVio.WorkflowServer.Model.MSSQL;
using RenvoVio.WorkflowServer.Model.Users;
using RenvoVio.WorkflowServer.Model.PostgreSQL;
using RenvoVio.WorkflowServer.Model.Oracle;
using RenvoVio.WorkflowServer.Model.MySQL;

namespace RenvoVio.WorkflowServer
{
    /// <summary>
    /// Database operations
    /// </summary>
    public static partial class DatabaseOperations
    {
        #region Users

        #region User edit models
        /// <summary>
        /// Builds one page of user edit models for Oracle. Count and PagesCount come from the total
        /// number of users matching the request, not from the size of the returned page.
        /// </summary>
        internal static async Task<EntriesPage<UserEditModel>> GetUserEditModelsAsync(OracleProvider provider, UserRequest userRequest)
        {
            await using var connection = provider.OpenConnection();
            var result = new EntriesPage<UserEditModel>();
            // The count gates all further queries, so when no user matches, Entries is left
            // unassigned and only Count and PagesCount are set.
            int usersCount = await provider.WorkflowServerUser().GetUserCountAsync(connection, userRequest).ConfigureAwait(false);
            if (usersCount > 0)
            {
                var users = await provider.WorkflowServerUser().GetUsersAsync(connection, userRequest).ConfigureAwait(false);
                var userModels = users.Select(WorkflowServerUserEntity.GetEditModel).ToArray();
                if (userModels.Length > 0)
                {
                    // Credentials for every user on the page come back in a single query keyed by
                    // the page's ids, rather than one query per user.
                    var credentials = await provider.WorkflowServerUserCredential().LoadCredentialsAsync(connection, users.Select(x => x.Id)).ConfigureAwait(false);
                    foreach (var group in credentials.GroupBy(c => c.UserId))
                    {
                        // Each group of credentials is matched to its edit model by comparing the
                        // group's UserId with the model's Id.
                        WorkflowServerUserCredentialEntity.AddCredentials(userModels.FirstOrDefault(u => u.Id == group.Key), group);
                    }
                }

                result.Entries = userModels.ToList();
            }

            result.Count = usersCount;
            // Ceiling division: 25 users with PageSize 10 gives (25 + 9) / 10 = 3 pages, and 0
            // users gives 9 / 10 = 0 pages.
            result.PagesCount = (usersCount + userRequest.PageSize - 1) / userRequest.PageSize;
            return result;
        }

        /// <summary>
        /// Builds one page of user edit models from MongoDB. Filtering and sorting are translated
        /// from the request by WorkflowServerUser's builders, and the same filter is used for both
        /// the count and the page query.
        /// </summary>
        internal static async Task<EntriesPage<UserEditModel>> GetUserEditModelsAsync(MongoDBProvider provider, UserRequest userRequest)
        {
            var userCollection = provider.Store.GetCollection<WorkflowServerUser>("WorkflowServerUser");
            var credentialCollection = provider.Store.GetCollection<WorkflowServerUserCredential>("WorkflowServerUserCredential");
            var result = new EntriesPage<UserEditModel>();
            var filter = WorkflowServerUser.BuildFilter(userRequest.Filter);
            var sort = WorkflowServerUser.BuildSort(userRequest.Sort);
            var query = userCollection.Find(filter).Sort(sort);
            // CountDocumentsAsync returns a long, which is narrowed to int for the page
            // arithmetic.
            var entries = (int) await userCollection.CountDocumentsAsync(filter).ConfigureAwait(false);
            if (entries > 0)
            {
                // PageIndex is treated as 1-based: page 3 with PageSize 10 skips 20 documents and
                // takes at most 10. The page itself is read with the synchronous ToList.
                result.Entries = query
                    .Skip(userRequest.PageSize * (userRequest.PageIndex - 1))
                    .Limit(userRequest.PageSize)
                    .ToList()
                    .Select(WorkflowServerUser.GetEditModel)
                    .ToList();
                // Unlike the SQL overloads, PagesCount is only assigned when at least one document
                // matches.
                result.PagesCount = (entries + userRequest.PageSize - 1) / userRequest.PageSize;
                // The model Id is nullable here, so the ids are unwrapped before being used in the
                // credential filter.
                var ids = result.Entries.Select(x => x.Id.Value).ToArray();
                // The driver turns the Contains over the id array into a server-side match on
                // UserId, so one round trip returns the credentials for the whole page.
                var credentials = await credentialCollection.Find(x => ids.Contains(x.UserId)).ToListAsync().ConfigureAwait(false);
                foreach (var group in credentials.GroupBy(c => c.UserId))
                {
                    WorkflowServerUserCredential.AddCredentials(result.Entries.FirstOrDefault(u => u.Id == group.Key), group);
                }

            }

            result.Count = entries;
            return result;
        }
        #endregion

        #region User edit model
        /// <summary>
        /// Loads one user edit model by key from MSSQL, returning null when no user has that id.
        /// The credentials are read on the same connection and added to the model before it is
        /// returned.
        /// </summary>
        internal static async Task<UserEditModel> GetUserEditModelAsync(MSSQLProvider provider, Guid id)
        {
            await using var connection = provider.OpenConnection();
            var user = await provider.WorkflowServerUser().SelectByKeyAsync(connection, id).ConfigureAwait(false);
            if (user == null)
            {
                return null;
            }

            var umodel = WorkflowServerUserEntity.GetEditModel(user);
            var credentials = await provider.WorkflowServerUserCredential().LoadCredentialsAsync(connection, user.Id).ConfigureAwait(false);
            WorkflowServerUserCredentialEntity.AddCredentials(umodel, credentials);
            return umodel;
        }

        /// <summary>
        /// PostgreSQL counterpart of the MSSQL lookup by key, with the same null result for an
        /// unknown id.
        /// </summary>
        internal static async Task<UserEditModel> GetUserEditModelAsync(PostgreSQLProvider provider, Guid id)
        {
            await using var connection = provider.OpenConnection();
            var user = await provider.WorkflowServerUser().SelectByKeyAsync(connection, id).ConfigureAwait(false);
            if (user == null)
            {
                return null;
            }

            var umodel = WorkflowServerUserEntity.GetEditModel(user);
            var credentials = await provider.WorkflowServerUserCredential().LoadCredentialsAsync(connection, user.Id).ConfigureAwait(false);
            WorkflowServerUserCredentialEntity.AddCredentials(umodel, credentials);
            return umodel;

        }

        /// <summary>
        /// MySQL counterpart of the lookup by key: null for an unknown id, otherwise the edit model
        /// with its credentials attached.
        /// </summary>
        internal static async Task<UserEditModel> GetUserEditModelAsync(MySQLProvider provider, Guid id)
        {
            await using var connection = provider.OpenConnection();
            var user = await provider.WorkflowServerUser().SelectByKeyAsync(connection, id).ConfigureAwait(false);
            if (user == null)
            {
                return null;
            }

            var umodel = WorkflowServerUserEntity.GetEditModel(user);
            var credentials = await provider.WorkflowServerUserCredential().LoadCredentialsAsync(connection, user.Id).ConfigureAwait(false);
            WorkflowServerUserCredentialEntity.AddCredentials(umodel, credentials);
            return umodel;
        }

        /// <summary>
        /// Oracle counterpart of the lookup by key, sharing one connection between the user and
        /// credential queries.
        /// </summary>
        internal static async Task<UserEditModel> GetUserEditModelAsync(OracleProvider provider, Guid id)
        {
            await using var connection = provider.OpenConnection();
            var user = await provider.WorkflowServerUser().SelectByKeyAsync(connection, id).ConfigureAwait(false);
            if (user == null)
            {
                return null;
            }

            var umodel = WorkflowServerUserEntity.GetEditModel(user);
            var credentials = await provider.WorkflowServerUserCredential().LoadCredentialsAsync(connection, user.Id).ConfigureAwait(false);
            WorkflowServerUserCredentialEntity.AddCredentials(umodel, credentials);
            return umodel;

        }

        /// <summary>
        /// MongoDB lookup by key. It queries the user collection for the id, returns null if
        /// nothing is found, and otherwise fetches every credential document whose UserId equals
        /// the user's id.
        /// </summary>
        internal static async Task<UserEditModel> GetUserEditModelAsync(MongoDBProvider provider, Guid id)
        {
            var userCollection = provider.Store.GetCollection<WorkflowServerUser>("WorkflowServerUser");
            var credentialCollection = provider.Store.GetCollection<WorkflowServerUserCredential>("WorkflowServerUserCredential");
            var user = await userCollection.Find(x => x.Id == id).FirstOrDefaultAsync().ConfigureAwait(false);
            if (user == null)
            {
                return null;
            }

            var umodel = WorkflowServerUser.GetEditModel(user);
            var credentials = await credentialCollection.Find(x => x.UserId == user.Id).ToListAsync().ConfigureAwait(false);
            WorkflowServerUserCredential.AddCredentials(umodel, credentials);
            return umodel;
        }
        #endregion

        #region Using User
        /// <summary>
        /// Returns a page of User models for MSSQL. These are built with GetModel instead of
        /// GetEditModel, and credentials are attached through FillCredentialsAsync rather than by
        /// grouping.
        /// </summary>
        internal static async Task<EntriesPage<User>> GetUsersAsync(MSSQLProvider provider, UserRequest userRequest)
        {
            await using var connection = provider.OpenConnection();
            var result = new EntriesPage<User>();

            // Counting first avoids the page query when nothing matches. In that case Entries
            // stays unassigned while Count and PagesCount are still set.
            int usersCount = await provider.WorkflowServerUser().GetUserCountAsync(connection, userRequest);
            if (usersCount > 0)
            {
                var users = await provider.WorkflowServerUser().GetUsersAsync(connection, userRequest).ConfigureAwait(false);
                var usermodels = users.Select(WorkflowServerUserEntity.GetModel).ToArray();
                if (usermodels.Length > 0)
                {
                    // FillCredentialsAsync receives the model array and its result is not used.
                    // The same array objects are then returned as Entries, so the credentials are
                    // written onto those models.
                    await provider.WorkflowServerUserCredential().FillCredentialsAsync(connection, usermodels).ConfigureAwait(false);
                    result.Entries = usermodels.ToList();
                }
            }

            // Same ceiling division as the edit-model lists: for example, 11 users with PageSize 5
            // gives 3 pages.
            result.PagesCount = (usersCount + userRequest.PageSize - 1) / userRequest.PageSize;
            result.Count = usersCount;
            return result;
        }

        /// <summary>
        /// PostgreSQL counterpart of the paged User list: count, then page, then credentials filled
        /// into the mapped models.
        /// </summary>
        internal static async Task<EntriesPage<User>> GetUsersAsync(PostgreSQLProvider provider, UserRequest userRequest)
        {
            await using var connection = provider.OpenConnection();
            var result = new EntriesPage<User>();

            int usersCount = await provider.WorkflowServerUser().GetUserCountAsync(connection, userRequest);
            if (usersCount > 0)
            {
                var users = await provider.WorkflowServerUser().GetUsersAsync(connection, userRequest).ConfigureAwait(false);
                var usermodels = users.Select(WorkflowServerUserEntity.GetModel).ToArray();
                if (usermodels.Length > 0)
                {
                    await provider.WorkflowServerUserCredential().FillCredentialsAsync(connection, usermodels).ConfigureAwait(false);
                    result.Entries = usermodels.ToList();
                }
            }

            result.PagesCount = (usersCount + userRequest.PageSize - 1) / userRequest.PageSize;
            result.Count = usersCount;
            return result;
        }

        /// <summary>
        /// MySQL counterpart of the paged User list, using one connection for the count, page and
        /// credential queries.
        /// </summary>
        internal static async Task<EntriesPage<User>> GetUsersAsync(MySQLProvider provider, UserRequest userRequest)
        {
            await using var connection = provider.OpenConnection();
            var result = new EntriesPage<User>();

            int usersCount = await provider.WorkflowServerUser().GetUserCountAsync(connection, userRequest);
            if (usersCount > 0)
            {
                var users = await provider.WorkflowServerUser().GetUsersAsync(connection, userRequest).ConfigureAwait(false);
                var usermodels = users.Select(WorkflowServerUserEntity.GetModel).ToArray();
                if (usermodels.Length > 0)
                {
                    await provider.WorkflowServerUserCredential().FillCredentialsAsync(connection, usermodels).ConfigureAwait(false);
                    result.Entries = usermodels.ToList();
                }
            }

            result.PagesCount = (usersCount + userRequest.PageSize - 1) / userRequest.PageSize;
            result.Count = usersCount;
            return result;
        }

        /// <summary>
        /// Oracle counterpart of the paged User list. Count reports all matching users, while
        /// Entries holds only the requested page.
        /// </summary>
        internal static async Task<EntriesPage<User>> GetUsersAsync(OracleProvider provider, UserRequest userRequest)
        {
            await using var connection = provider.OpenConnection();
            var result = new EntriesPage<User>();

            int usersCount = await provider.WorkflowServerUser().GetUserCountAsync(connection, userRequest);
            if (usersCount > 0)
            {
                var users = await provider.WorkflowServerUser().GetUsersAsync(connection, userRequest).ConfigureAwait(false);
                var usermodels = users.Select(WorkflowServerUserEntity.GetModel).ToArray();
                if (usermodels.Length > 0)
                {
                    await provider.WorkflowServerUserCredential().FillCredentialsAsync(connection, usermodels).ConfigureAwait(false);
                    result.Entries = usermodels.ToList();
                }
            }

            result.PagesCount = (usersCount + userRequest.PageSize - 1) / userRequest.PageSize;
            result.Count = usersCount;
            return result;
        }
        #endregion

        #endregion
    }
}
