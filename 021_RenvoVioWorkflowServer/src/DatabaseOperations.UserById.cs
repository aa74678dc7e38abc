/*
 * Reads workflow scheme summaries from MongoDB and loads single users by id from SQL Server,
 * PostgreSQL, MySQL and Oracle. The Mongo method fetches only a few scheme fields, sorted by code,
 * and maps them into WorkflowScheme objects. Each SQL overload opens a connection from its
 * provider and loads the user through the provider's user accessor. If asked, it then attaches the
 * user's credentials, read over that same connection, and it disposes the connection in a finally
 * block. The four GetUserAsync overloads differ only in provider and connection type, so a change
 * to one should be repeated in the others.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using MongoDB.Bson;
using MongoDB.Driver;
using Npgsql;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Model.Entity;
using RenvoVio.WorkflowServer.Model.MongoDB;
using WorkflowSchemeEx = RenvoVio.WorkflowServer.Model.MongoDB.WorkflowSchemeEx;
using RenvoVio.WorkflowServer.Model.MSSQL;
using RenvoVio.WorkflowServer.Model.MySQL;
using RenvoVio.WorkflowServer.Model.Oracle;
using RenvoVio.WorkflowServer.Model.PostgreSQL;
using MySqlConnector;
using RenvoVio.Workflow.MongoDB;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.Workflow.PostgreSQL;
using RenvoVio.Workflow.MySQL;
using Oracle.ManagedDataAccess.Client;
using RenvoVio.Workflow.Oracle;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.WorkflowServer
{
    public static partial class DatabaseOperations
    {
        /// <summary>
        /// Returns every scheme in the WorkflowScheme collection as a lightweight WorkflowScheme.
        /// Fields not named in the projection keep their defaults on the result.
        /// </summary>
        public static async Task<List<WorkflowScheme>> GetSchemes4MongoAsync(MongoDBProvider provider)
        {
            // The sort names the field by string, so it must match the stored field name exactly;
            // a mismatch would leave the order unspecified without any error.
            var sort = Builders<WorkflowSchemeEx>.Sort
                .Ascending("Code");

            // The empty BsonDocument filter matches all documents. The projection limits what is
            // transferred, and ToListAsync buffers the whole result before the in-memory Select.
            // That Select also turns the tag collection into the database tag string via
            // TagHelper.
            return (await provider.Store.GetCollection<WorkflowSchemeEx>("WorkflowScheme")
                    .Find(new BsonDocument())
                    .Project(x => new
                    {
                        x.Code,
                        x.DeleteFinalized,
                        x.DontFillIndox,
                        x.DontPreExecute,
                        x.Tags,
                        x.AutoStart,
                        x.DefaultForm
                    })
                    .Sort(sort)
                    .ToListAsync()
                    .ConfigureAwait(false))
                .Select(x => new WorkflowScheme
                {
                    Code = x.Code,
                    DeleteFinalized = x.DeleteFinalized,
                    DontFillIndox = x.DontFillIndox,
                    DontPreExecute = x.DontPreExecute,
                    Tags = TagHelper.ToTagStringForDatabase(x.Tags),
                    AutoStart = x.AutoStart,
                    DefaultForm = x.DefaultForm
                }).ToList();
        }

        /// <summary>
        /// Returns null when the lookup yields no user. Credentials are attached only when
        /// loadCredentials is true and a user was found.
        /// </summary>
        public static async Task<User> GetUserAsync(MSSQLProvider provider, Guid id, bool loadCredentials = false)
        {
            // Declared outside the try so the finally block can reach it. If OpenConnection
            // throws, it stays null and nothing is disposed.
            SqlConnection connection = null;
            // Assigned only after every step succeeds. An exception from the lookup or the
            // credential load propagates after cleanup instead of returning a partial user.
            User result = null;
            try
            {
                connection = provider.OpenConnection();
                User user = await provider.WorkflowServerUser()
                    .GetUserAsync(connection, id)
                    .ConfigureAwait(false);

                // Skips the credential query entirely when the user is missing, which avoids
                // dereferencing user.Id on null.
                if (loadCredentials && user != null)
                {
                    // Reuses the open connection, and it keys the query on the loaded user's Id
                    // rather than the id argument.
                    WorkflowServerUserCredentialEntity[] credentials = await provider.WorkflowServerUserCredential()
                        .LoadCredentialsAsync(connection, user.Id)
                        .ConfigureAwait(false);

                    foreach (WorkflowServerUserCredentialEntity credential in credentials)
                    {
                        // Each credential row is attached to the user in turn; an empty array
                        // leaves the user without credentials.
                        WorkflowServerUserCredentialEntity.AddCredential(user, credential);
                    }
                }

                result = user;
            }
            finally
            {
                if (connection != null)
                {
                    // Runs on both success and failure, so the connection is released even when a
                    // query throws.
                    await connection.DisposeAsync();
                }
            }

            return result;
        }

        /// <summary>
        /// Same flow as the SQL Server overload, using an NpgsqlConnection.
        /// </summary>
        public static async Task<User> GetUserAsync(PostgreSQLProvider provider, Guid id, bool loadCredentials = false)
        {
            NpgsqlConnection connection = null;
            User result = null;
            try
            {
                // A null connection from a failed open keeps the finally block from disposing
                // anything.
                connection = provider.OpenConnection();
                User user = await provider.WorkflowServerUser()
                    .GetUserAsync(connection, id)
                    .ConfigureAwait(false);

                if (loadCredentials && user != null)
                {
                    WorkflowServerUserCredentialEntity[] credentials = await provider.WorkflowServerUserCredential()
                        .LoadCredentialsAsync(connection, user.Id)
                        .ConfigureAwait(false);

                    foreach (WorkflowServerUserCredentialEntity credential in credentials)
                    {
                        WorkflowServerUserCredentialEntity.AddCredential(user, credential);
                    }
                }

                result = user;
            }
            finally
            {
                if (connection != null)
                {
                    await connection.DisposeAsync();
                }
            }

            return result;
        }

        /// <summary>
        /// Same flow as the SQL Server overload, using a MySqlConnection.
        /// </summary>
        public static async Task<User> GetUserAsync(MySQLProvider provider, Guid id, bool loadCredentials = false)
        {
            MySqlConnection connection = null;
            User result = null;
            try
            {
                connection = provider.OpenConnection();
                User user = await provider.WorkflowServerUser()
                    .GetUserAsync(connection, id)
                    .ConfigureAwait(false);

                // Credentials are loaded only on request and only for a user that exists.
                if (loadCredentials && user != null)
                {
                    WorkflowServerUserCredentialEntity[] credentials = await provider.WorkflowServerUserCredential()
                        .LoadCredentialsAsync(connection, user.Id)
                        .ConfigureAwait(false);

                    foreach (WorkflowServerUserCredentialEntity credential in credentials)
                    {
                        WorkflowServerUserCredentialEntity.AddCredential(user, credential);
                    }
                }

                result = user;
            }
            finally
            {
                if (connection != null)
                {
                    await connection.DisposeAsync();
                }
            }

            return result;
        }

        /// <summary>
        /// Same flow as the SQL Server overload, using an OracleConnection.
        /// </summary>
        public static async Task<User> GetUserAsync(OracleProvider provider, Guid id, bool loadCredentials = false)
        {
            OracleConnection connection = null;
            User result = null;
            try
            {
                connection = provider.OpenConnection();
                User user = await provider.WorkflowServerUser()
                    .GetUserAsync(connection, id)
                    .ConfigureAwait(false);

                if (loadCredentials && user != null)
                {
                    // The credential query runs on the same Oracle connection as the user lookup.
                    WorkflowServerUserCredentialEntity[] credentials = await provider.WorkflowServerUserCredential()
                        .LoadCredentialsAsync(connection, user.Id)
                        .ConfigureAwait(false);

                    foreach (WorkflowServerUserCredentialEntity credential in credentials)
                    {
                        WorkflowServerUserCredentialEntity.AddCredential(user, credential);
                    }
                }

                result = user;
            }
            finally
            {
                if (connection != null)
                {
                    // Disposal here closes the Oracle connection whether or not the lookups
                    // succeeded.
                    await connection.DisposeAsync();
                }
            }

            return result;
        }
    }
}
