/*
 * Reads and deletes workflow server users together with their credentials for each supported
 * store, and prepares staging tables for a user sync. The SQL Server, PostgreSQL, MySQL and Oracle
 * overloads open one connection per call and pass it to that provider's user and credential table
 * helpers, so both steps share the same connection. The MongoDB overloads query the
 * WorkflowServerUser and WorkflowServerUserCredential collections directly. In every read, users
 * are loaded first and credentials are then attached to the matching User objects. The sync-table
 * methods drop and recreate WorkflowServerUserTmp and WorkflowServerUserCredentialTmp in the
 * provider's schema.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Data;
using Microsoft.Data.SqlClient;
using MongoDB.Driver;
using MySqlConnector;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.Workflow.MongoDB;
using RenvoVio.Workflow.MySQL;
using RenvoVio.Workflow.Oracle;
using RenvoVio.Workflow.PostgreSQL;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Model.Entity;
using RenvoVio.WorkflowServer.Model.MSSQL;
using RenvoVio.WorkflowServer.Model.MongoDB;
using WorkflowServerUser = RenvoVio.WorkflowServer.Model.MongoDB.WorkflowServerUser;
using WorkflowServerUserCredential = RenvoVio.WorkflowServer.Model.MongoDB.WorkflowServerUserCredential;
using RenvoVio.WorkflowServer.Model.MySQL;
using RenvoVio.WorkflowServer.Model.Oracle;
using RenvoVio.WorkflowServer.Model.Users;
using Oracle.ManagedDataAccess.Client;
using Npgsql;
using RenvoVio.WorkflowServer.OpenIddict;
using RenvoVio.WorkflowServer.OpenIddict.Sync;
using RenvoVio.WorkflowServer.Model.PostgreSQL;

namespace RenvoVio.WorkflowServer
{
    public static partial class DatabaseOperations
    {
        /// <summary>
        /// Returns one page of users matching the request's filter and sort, with credentials
        /// attached, plus the total match count and page count. PageIndex is 1-based: with PageSize
        /// 20 and PageIndex 3, the query skips 40 documents and takes 20.
        /// </summary>
        internal static async Task<EntriesPage<User>> GetUsersAsync(MongoDBProvider provider, UserRequest userRequest)
        {
            var userCollection = provider.Store.GetCollection<RenvoVio.WorkflowServer.Model.MongoDB.WorkflowServerUser>("WorkflowServerUser");
            var credentialCollection = provider.Store.GetCollection<WorkflowServerUserCredential>("WorkflowServerUserCredential");

            var result = new EntriesPage<User>();
            
            // The same filter drives both the count and the page query, so Count and PagesCount
            // describe the set the page was cut from.
            var filter = RenvoVio.WorkflowServer.Model.MongoDB.WorkflowServerUser.BuildFilter(userRequest.Filter);
            var sort = RenvoVio.WorkflowServer.Model.MongoDB.WorkflowServerUser.BuildSort(userRequest.Sort);
            // This only defines the cursor. Nothing is read until Skip, Limit and Project are
            // applied and ToList runs below.
            var query = userCollection.Find(filter).Sort(sort);
            // CountDocumentsAsync returns a long, which is narrowed to int for the page fields.
            var entries = (int)(await userCollection.CountDocumentsAsync(filter).ConfigureAwait(false));
            // When nothing matches, the page query and the credential lookup are skipped, and
            // Entries and PagesCount keep whatever values a new EntriesPage has. Count is still
            // set to 0 below.
            if (entries > 0)
            {
                result.Entries = query.Skip(userRequest.PageSize * (userRequest.PageIndex - 1)).Limit(userRequest.PageSize).Project(RenvoVio.WorkflowServer.Model.MongoDB.WorkflowServerUser.GetModelExpression).ToList();
                // This is ceiling division: 45 matches at PageSize 20 give (45 + 19) / 20 = 3
                // pages.
                result.PagesCount = (entries + userRequest.PageSize - 1) / userRequest.PageSize;

                // Credentials are fetched in one query for just the ids on this page, then grouped
                // by UserId, so each user is looked up once per group rather than once per
                // credential.
                var ids = result.Entries.Select(x=>x.Id).ToArray();
                var credentials = (await credentialCollection.Find(x => ids.Contains(x.UserId)).ToListAsync().ConfigureAwait(false)).GroupBy(c=>c.UserId);
                foreach (var group in credentials)
                {
                    var user = result.Entries.FirstOrDefault(u=>u.Id == group.Key);
                    foreach (var credential in group)
                    {
                        WorkflowServerUserCredential.AddCredential(user, credential,false);
                    }
                }
            }

            result.Count = entries;

            return result;
        }

        /// <summary>
        /// Loads users matching the filter through the SQL Server user table helper, then fills
        /// their credentials on the same open connection. The PostgreSQL, MySQL and Oracle
        /// overloads below follow the same steps with their own providers.
        /// </summary>
        internal static async Task<User[]> GetUsersAsync(MSSQLProvider provider, UserFilter filter)
        {
            await using var connection = provider.OpenConnection();
            var userEntities = await provider.WorkflowServerUser().GetUsersAsync(connection, filter).ConfigureAwait(false);
            var users = userEntities.Select(WorkflowServerUserEntity.GetModel).ToArray();
            // An empty result returns at once, so no credential query is sent for an empty set of
            // users.
            if (users.Length == 0)
            {
                return users;
            }
            // This step uses the same connection and is given the same User array that is returned
            // next.
            await provider.WorkflowServerUserCredential().FillCredentialsAsync(connection, users).ConfigureAwait(false);
            return users;
        }
        /// <summary>
        /// Same flow as the SQL Server overload, using the PostgreSQL provider's helpers.
        /// </summary>
        internal static async Task<User[]> GetUsersAsync(PostgreSQLProvider provider, UserFilter filter)
        {
            await using var connection = provider.OpenConnection();
            var userEntities = await provider.WorkflowServerUser().GetUsersAsync(connection, filter).ConfigureAwait(false);
            var users = userEntities.Select(WorkflowServerUserEntity.GetModel).ToArray();
            if (users.Length == 0)
            {
                return users;
            }
            await provider.WorkflowServerUserCredential().FillCredentialsAsync(connection, users).ConfigureAwait(false);
            return users;
        }
        /// <summary>
        /// Same flow as the SQL Server overload, using the MySQL provider's helpers.
        /// </summary>
        internal static async Task<User[]> GetUsersAsync(MySQLProvider provider, UserFilter filter)
        {
            await using var connection = provider.OpenConnection();
            var userEntities = await provider.WorkflowServerUser().GetUsersAsync(connection, filter).ConfigureAwait(false);
            var users = userEntities.Select(WorkflowServerUserEntity.GetModel).ToArray();
            if (users.Length == 0)
            {
                return users;
            }
            await provider.WorkflowServerUserCredential().FillCredentialsAsync(connection, users).ConfigureAwait(false);
            return users;
        }
        /// <summary>
        /// Same flow as the SQL Server overload, using the Oracle provider's helpers.
        /// </summary>
        internal static async Task<User[]> GetUsersAsync(OracleProvider provider, UserFilter filter)
        {
            await using var connection = provider.OpenConnection();
            var userEntities = await provider.WorkflowServerUser().GetUsersAsync(connection, filter).ConfigureAwait(false);
            var users = userEntities.Select(WorkflowServerUserEntity.GetModel).ToArray();
            if (users.Length == 0)
            {
                return users;
            }
            await provider.WorkflowServerUserCredential().FillCredentialsAsync(connection, users).ConfigureAwait(false);
            return users;
        }
        /// <summary>
        /// This is the unpaged MongoDB variant. It returns every user matching the filter, applies
        /// no sort, then attaches credentials in the same way as the paged overload.
        /// </summary>
        internal static async Task<User[]> GetUsersAsync(MongoDBProvider provider, UserFilter userFilter)
        {
            var workflowUserCollection = provider.Store.GetCollection<RenvoVio.WorkflowServer.Model.MongoDB.WorkflowServerUser>("WorkflowServerUser");
            var credentialCollection = provider.Store.GetCollection<WorkflowServerUserCredential>("WorkflowServerUserCredential");

            var filter = RenvoVio.WorkflowServer.Model.MongoDB.WorkflowServerUser.BuildFilter(userFilter);
            // The user query runs synchronously through ToList, and the projection maps each
            // document straight to the User model.
            var users = workflowUserCollection.Find(filter).Project(RenvoVio.WorkflowServer.Model.MongoDB.WorkflowServerUser.GetModelExpression).ToList().ToArray();
            if (users.Length != 0)
            {
                var ids = users.Select(x=>x.Id).ToArray();
                // One query covers all matched ids. Grouping by UserId lets each group find its
                // owner with a single search of the array.
                var credentials = (await credentialCollection.Find(x => ids.Contains(x.UserId)).ToListAsync().ConfigureAwait(false)).GroupBy(c=>c.UserId);
                foreach (var group in credentials)
                {
                    var user = users.FirstOrDefault(u=>u.Id == group.Key);
                    foreach (var credential in group)
                    {
                        WorkflowServerUserCredential.AddCredential(user, credential,false);
                    }
                }
            }
            return users;
        }
        /// <summary>
        /// Deletes the users with the given ids in one helper call on a fresh connection. The
        /// PostgreSQL, MySQL and Oracle overloads below differ only in provider.
        /// </summary>
        internal static async Task DeleteUsersAsync(MSSQLProvider provider, Guid[] ids)
        {
            await using var connection = provider.OpenConnection();
            await provider.WorkflowServerUser().DeleteUsersAsync(connection, ids).ConfigureAwait(false);
        }
        internal static async Task DeleteUsersAsync(PostgreSQLProvider provider, Guid[] ids)
        {
            await using var connection = provider.OpenConnection();
            await provider.WorkflowServerUser().DeleteUsersAsync(connection, ids).ConfigureAwait(false);
        }
        internal static async Task DeleteUsersAsync(MySQLProvider provider, Guid[] ids)
        {
            await using var connection = provider.OpenConnection();
            await provider.WorkflowServerUser().DeleteUsersAsync(connection, ids).ConfigureAwait(false);
        }
        internal static async Task DeleteUsersAsync(OracleProvider provider, Guid[] ids)
        {
            await using var connection = provider.OpenConnection();
            await provider.WorkflowServerUser().DeleteUsersAsync(connection, ids).ConfigureAwait(false);
        }
        /// <summary>
        /// Deletes users and their credentials inside one MongoDB transaction, so changes to both
        /// collections are committed together.
        /// </summary>
        internal static async Task DeleteUsersAsync(MongoDBProvider provider, Guid[] ids)
        {
            var userCollection = provider.Store.GetCollection<RenvoVio.WorkflowServer.Model.MongoDB.WorkflowServerUser>("WorkflowServerUser");
            var credentialCollection = provider.Store.GetCollection<WorkflowServerUserCredential>("WorkflowServerUserCredential");

            using IClientSessionHandle session = provider.Store.Client.StartSession();
            
            // Both deletes pass the session, which places them in this transaction. Without it,
            // each delete would take effect on its own.
            session.StartTransaction();
            // Users are matched on Id, while the credential delete below matches the same ids
            // against UserId.
            await userCollection.DeleteManyAsync(session, x=>ids.Contains(x.Id)).ConfigureAwait(false);
            await credentialCollection.DeleteManyAsync(session, x => ids.Contains(x.UserId)).ConfigureAwait(false);
            // If either delete throws, this commit is never reached and the session is disposed
            // with the transaction uncommitted.
            session.CommitTransaction();
        }
        /// <summary>
        /// Loads every user and every credential row in two queries on one connection, then joins
        /// them in memory.
        /// </summary>
        internal static async Task<IEnumerable<User>> GetUsersAsync(MSSQLProvider provider)
        {
            await using var connection = provider.OpenConnection();
            var userEntities = await provider.WorkflowServerUser().SelectAllAsync(connection).ConfigureAwait(false);
            var users = userEntities.Select(WorkflowServerUserEntity.GetModel).ToList();

            var credentialEntities = await provider.WorkflowServerUserCredential().SelectAllAsync(connection).ConfigureAwait(false);

            foreach (var credential in credentialEntities)
            {
                // Each credential is matched by a linear search of the user list. Credentials
                // whose UserId matches no loaded user are dropped by the null check.
                var user = users.FirstOrDefault(u => u.Id == credential.UserId);
                if (user != null)
                    WorkflowServerUserCredentialEntity.AddCredential(user, credential);
            }

            return users;
        }
        /// <summary>
        /// Same full load and in-memory join as the SQL Server overload, using the PostgreSQL
        /// provider.
        /// </summary>
        internal static async Task<IEnumerable<User>> GetUsersAsync(PostgreSQLProvider provider)
        {
            await using var connection = provider.OpenConnection();
            var userEntities = await provider.WorkflowServerUser().SelectAllAsync(connection).ConfigureAwait(false);
            var users = userEntities.Select(WorkflowServerUserEntity.GetModel).ToList();

            var credentialEntities = await provider.WorkflowServerUserCredential().SelectAllAsync(connection).ConfigureAwait(false);

            foreach (var credential in credentialEntities)
            {
                var user = users.FirstOrDefault(u => u.Id == credential.UserId);
                if (user != null)
                    WorkflowServerUserCredentialEntity.AddCredential(user, credential);
            }

            return users;
        }
        /// <summary>
        /// Same full load and in-memory join as the SQL Server overload, using the MySQL provider.
        /// </summary>
        internal static async Task<IEnumerable<User>> GetUsersAsync(MySQLProvider provider)
        {
            await using var connection = provider.OpenConnection();
            var userEntities = await provider.WorkflowServerUser().SelectAllAsync(connection).ConfigureAwait(false);
            var users = userEntities.Select(WorkflowServerUserEntity.GetModel).ToList();

            var credentialEntities = await provider.WorkflowServerUserCredential().SelectAllAsync(connection).ConfigureAwait(false);

            foreach (var credential in credentialEntities)
            {
                var user = users.FirstOrDefault(u => u.Id == credential.UserId);
                if (user != null)
                    WorkflowServerUserCredentialEntity.AddCredential(user, credential);
            }

            return users;
        }
        /// <summary>
        /// Same full load and in-memory join as the SQL Server overload, using the Oracle provider.
        /// </summary>
        internal static async Task<IEnumerable<User>> GetUsersAsync(OracleProvider provider)
        {
            await using var connection = provider.OpenConnection();
            var userEntities = await provider.WorkflowServerUser().SelectAllAsync(connection).ConfigureAwait(false);
            var users = userEntities.Select(WorkflowServerUserEntity.GetModel).ToList();

            var credentialEntities = await provider.WorkflowServerUserCredential().SelectAllAsync(connection).ConfigureAwait(false);

            foreach (var credential in credentialEntities)
            {
                var user = users.FirstOrDefault(u => u.Id == credential.UserId);
                if (user != null)
                    WorkflowServerUserCredentialEntity.AddCredential(user, credential);
            }

            return users;
        }
        /// <summary>
        /// This is the MongoDB version of the full load. It reads both whole collections and
        /// attaches each credential to its user in memory.
        /// </summary>
        internal static async Task<IEnumerable<User>> GetUsersAsync(MongoDBProvider provider)
        {
            var userCollection = provider.Store.GetCollection<RenvoVio.WorkflowServer.Model.MongoDB.WorkflowServerUser>("WorkflowServerUser");
            var credentialCollection = provider.Store.GetCollection<WorkflowServerUserCredential>("WorkflowServerUserCredential");

            var users = (await userCollection.Find(MongoDB.Driver.Builders<RenvoVio.WorkflowServer.Model.MongoDB.WorkflowServerUser>.Filter.Empty).Project(RenvoVio.WorkflowServer.Model.MongoDB.WorkflowServerUser.GetModelExpression).ToListAsync().ConfigureAwait(false));
            // Unlike the user query above, this credential query runs synchronously.
            var credentials = credentialCollection.Find(MongoDB.Driver.Builders<WorkflowServerUserCredential>.Filter.Empty).ToList();
            foreach (var credential in credentials)
            {
                // Each credential is matched by a linear search of the user list, as in the SQL
                // overloads.
                var user = users.FirstOrDefault(u => u.Id == credential.UserId);
                Model.MongoDB.WorkflowServerUserCredential.AddCredential(user, credential,false);
            }

            return users;
        }
        /// <summary>
        /// Drops and recreates the empty SQL Server staging tables WorkflowServerUserTmp and
        /// WorkflowServerUserCredentialTmp in the provider's schema, so each sync starts from empty
        /// tables.
        /// </summary>
        internal static async Task CreateSyncUserTablesAsync(MSSQLProvider provider, UserSync userSync)
        {
            await using var connection = provider.OpenConnection();
            
            // Dropping first with IF EXISTS makes the method repeatable: a table left from an
            // earlier run is removed instead of making the CREATE TABLE below fail.
            await connection.CreateCommand(@"DROP TABLE IF EXISTS " + (provider.SchemaName + ".") + "WorkflowServerUserTmp;").ExecuteNonQueryAsync().ConfigureAwait(false);
            await connection.CreateCommand(@"DROP TABLE IF EXISTS " + (provider.SchemaName + ".") + "WorkflowServerUserCredentialTmp;").ExecuteNonQueryAsync().ConfigureAwait(false);
            
            // The table name comes from SchemaName plus a dot, so a schema named dbo yields
            // dbo.WorkflowServerUserTmp. Every column except Id is declared nullable, and TenantId
            // is an int.
            await connection.CreateCommand(@"CREATE TABLE "+ (provider.SchemaName + ".") + "WorkflowServerUserTmp ( Id uniqueidentifier, Name nvarchar(250) null, Email nvarchar(250) null, EmailConfirmed bit null, IsAdministrator bit null, Password nvarchar(250) null, SecurityStamp nvarchar(250) null, Localization nvarchar(250) null, LastModificationDateTimeUtc datetime2(7) null, "+ "TenantId"+" int null);").ExecuteNonQueryAsync().ConfigureAwait(false);

            // In the credential staging table, the tokens allow up to 2000 characters, the
            // password hash 1000, and the authentication type and account 100 each.
            var sql = @"CREATE TABLE "+ (provider.SchemaName + ".") + @"WorkflowServerUserCredentialTmp
            (
                Id uniqueidentifier,
                UserId uniqueidentifier,
                AuthenticationType nvarchar(100),
                Account nvarchar(100),    
                PasswordHash nvarchar(1000),
                AccessToken nvarchar(2000),
                RefreshToken nvarchar(2000),
                TokenExpired datetime2(7),
                LastModificationDateTimeUtc datetime2(7)
            );";
            // The credential table is created after the user table, on the same connection.
            await connection.CreateCommand(sql).ExecuteNonQueryAsync().ConfigureAwait(false);
        }
        /// <summary>
        /// This is the PostgreSQL counterpart. It drops both staging tables, then creates them with
        /// double-quoted schema, table and column names.
        /// </summary>
        internal static async Task CreateSyncUserTablesAsync(PostgreSQLProvider provider, UserSync userSync)
        {
            await using var connection = provider.OpenConnection();
            
            //Identifiers that are part of the SQL query must be enclosed in double quotes (") when they contain case-sensitive characters as unquoted identifiers are always interpreted as lowercase. Alternatively, you can turn this behavior off on the connection level with UseSnakeCaseNames=true.
            var sql = @"CREATE TABLE  " + ("\"" + provider.SchemaName + "\".") + @"""WorkflowServerUserTmp""(""Id"" uuid, ""Name"" character varying(250) null,""Email"" character varying(250) null,""EmailConfirmed"" bool null ,""IsAdministrator"" bool null,""Password"" character varying(250) null,""SecurityStamp"" character varying(250) null,""Localization"" character varying(250) null,""LastModificationDateTimeUtc"" timestamp null," + "TenantId" + @" int null);";
            // The user-table CREATE statement is only built above. It runs after both drops,
            // keeping the drop-then-create order.
            await connection.CreateCommand(@"DROP TABLE IF EXISTS  " + ("\"" + provider.SchemaName + "\".") + @"""WorkflowServerUserTmp"";").ExecuteNonQueryAsync().ConfigureAwait(false);
            await connection.CreateCommand(@"DROP TABLE IF EXISTS  " + ("\"" + provider.SchemaName + "\".") + @"""WorkflowServerUserCredentialTmp"";").ExecuteNonQueryAsync().ConfigureAwait(false);
            // Creates the user staging table. Its timestamp columns have no time zone, matching
            // the datetime2 columns in the SQL Server version.
            await connection.CreateCommand(sql).ExecuteNonQueryAsync().ConfigureAwait(false);

            //Identifiers that are part of the SQL query must be enclosed in double quotes (") when they contain case-sensitive characters as unquoted identifiers are always interpreted as lowercase. Alternatively, you can turn this behavior off on the connection level with UseSnakeCaseNames=true.
            sql = @"CREATE TABLE " + ("\"" + provider.SchemaName + "\".") + @"""WorkflowServerUserCredentialTmp""
            (
                ""Id"" uuid,
                ""UserId"" uuid,
                ""AuthenticationType"" character varying(100),
                ""Account"" character varying(100),    
                ""PasswordHash"" character varying(1000),
                ""AccessToken"" character varying(2000),
                ""RefreshToken"" character varying(2000),
                ""TokenExpired"" timestamp,
                ""LastModificationDateTimeUtc"" timestamp
            );";
            // Creates the credential staging table last, with the same column set and widths as
            // the SQL Server version.
            await connection.CreateCommand(sql).ExecuteNonQueryAsync().ConfigureAwait(false);
        }
    }
}
