/*
 * Provides database helpers for a workflow server: connection checks, credential inserts, user
 * deletion, and adding or removing a user's roles, with one overload for each of MSSQL,
 * PostgreSQL, MySQL, Oracle and MongoDB. The SQL overloads open a connection from the provider,
 * pass it to the data-access object returned by provider.WorkflowServerUser() or to a lower-level
 * overload, and dispose it when the method ends. The MongoDB overloads instead work on collections
 * named after the model types through provider.Store. Role changes read the user, check its
 * tenant, edit the role list in memory, and write it back only while the stored Lock still equals
 * the value that was read, putting a new Guid in its place. Failed connection checks are logged
 * and return false, while the user methods report failures by throwing a plain Exception with a
 * message.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.Workflow.MongoDB;
using RenvoVio.Workflow.MySQL;
using RenvoVio.Workflow.Oracle;
using RenvoVio.Workflow.PostgreSQL;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Model.MongoDB;
using WorkflowServerUser = RenvoVio.WorkflowServer.Model.MongoDB.WorkflowServerUser;
using WorkflowServerUserCredential = RenvoVio.WorkflowServer.Model.MongoDB.WorkflowServerUserCredential;
using RenvoVio.WorkflowServer.Model.MSSQL;
using RenvoVio.WorkflowServer.Model.MySQL;
using RenvoVio.WorkflowServer.Model.Oracle;
using RenvoVio.WorkflowServer.Model.PostgreSQL;

#nullable disable

namespace RenvoVio.WorkflowServer;

public static partial class DatabaseOperations
{
    /// <summary>
    /// Confirms that the MSSQL database can be reached by running a query that touches no table. An
    /// exception from opening the connection, creating the command or executing it is logged
    /// through runtime.Logger and becomes false, so callers get a flag and never the exception.
    /// </summary>
    private static async Task<bool> CheckDatabaseConnectionAsync(
        MSSQLProvider provider,
        WorkflowRuntime runtime)
    {
        try
        {
            // OpenConnection hands back an open connection, as the other methods in this class
            // use it. The await using disposes the connection and the command on every path,
            // including the catch.
            await using var connection = provider.OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT 1";
            // The scalar result is discarded, because only the absence of an exception counts as
            // success.
            await command.ExecuteScalarAsync().ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            runtime.Logger.Error(ex, "Failed to connect to MSSQL database.");
            return false;
        }
    }

    /// <summary>
    /// Runs the same check as the MSSQL overload against PostgreSQL, with the same logging and
    /// false result on failure.
    /// </summary>
    private static async Task<bool> CheckDatabaseConnectionAsync(
        PostgreSQLProvider provider,
        WorkflowRuntime runtime)
    {
        try
        {
            await using var connection = provider.OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT 1";
            await command.ExecuteScalarAsync().ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            runtime.Logger.Error(ex, "Failed to connect to PostgreSQL database.");
            return false;
        }
    }

    /// <summary>
    /// Runs the same check as the MSSQL overload against MySQL.
    /// </summary>
    private static async Task<bool> CheckDatabaseConnectionAsync(
        MySQLProvider provider,
        WorkflowRuntime runtime)
    {
        try
        {
            await using var connection = provider.OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT 1";
            await command.ExecuteScalarAsync().ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            runtime.Logger.Error(ex, "Failed to connect to MySQL database.");
            return false;
        }
    }

    /// <summary>
    /// Runs the same check as the other SQL overloads against Oracle, which needs a different query
    /// text.
    /// </summary>
    private static async Task<bool> CheckDatabaseConnectionAsync(
        OracleProvider provider,
        WorkflowRuntime runtime)
    {
        try
        {
            await using var connection = provider.OpenConnection();
            await using var command = connection.CreateCommand();
            // Oracle's SELECT requires a FROM clause, so the constant is selected from the one-row
            // DUAL table.
            command.CommandText = "SELECT 1 FROM DUAL";
            await command.ExecuteScalarAsync().ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            runtime.Logger.Error(ex, "Failed to connect to Oracle database.");
            return false;
        }
    }

    /// <summary>
    /// MongoDB has no SQL connection to open, so this overload sends a ping command to the database
    /// held by provider.Store. The reply document is ignored, and any thrown exception is logged
    /// and reported as false.
    /// </summary>
    private static async Task<bool> CheckDatabaseConnectionAsync(
        MongoDBProvider provider,
        WorkflowRuntime runtime)
    {
        try
        {
            await provider
                .Store
                .RunCommandAsync<BsonDocument>(new BsonDocument("ping", 1))
                .ConfigureAwait(false);

            return true;
        }
        catch (Exception ex)
        {
            runtime.Logger.Error(ex, "Failed to connect to MongoDB database.");
            return false;
        }
    }

    #region Logging

    /// <summary>
    /// Holds the eight column names of a log table in a fixed order. The array is static readonly,
    /// so the reference cannot be replaced, but its elements can still be assigned.
    /// </summary>
    private static readonly string[] _logTableColumnNames =
    {
        "Id",
        "Message",
        "MessageTemplate",
        "Timestamp",
        "Exception",
        "PropertiesJson",
        "Level",
        "RuntimeId"
    };

    #endregion Logging

    #region Users

    /// <summary>
    /// Opens a connection of its own and hands it to the overload that takes a connection, with
    /// null as the last argument. The connection is disposed only after that inner call has
    /// completed.
    /// </summary>
    internal static async Task AddUserCredentialAsync(
        MSSQLProvider provider,
        User user,
        Credential credential)
    {
        await using var connection = provider.OpenConnection();
        await AddUserCredentialAsync(provider, connection, user, credential, null).ConfigureAwait(false);
    }

    /// <summary>
    /// Does the same as the MSSQL overload for PostgreSQL: it opens a connection, delegates with
    /// null as the last argument, and disposes the connection afterwards.
    /// </summary>
    internal static async Task AddUserCredentialAsync(
        PostgreSQLProvider provider,
        User user,
        Credential credential)
    {
        await using var connection = provider.OpenConnection();
        await AddUserCredentialAsync(provider, connection, user, credential, null)
            .ConfigureAwait(false);
    }
    
    /// <summary>
    /// Does the same as the MSSQL overload for MySQL.
    /// </summary>
    internal static async Task AddUserCredentialAsync(
        MySQLProvider provider,
        User user,
        Credential credential)
    {
        await using var connection = provider.OpenConnection();
        await AddUserCredentialAsync(provider, connection, user, credential, null)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Does the same as the MSSQL overload for Oracle.
    /// </summary>
    internal static async Task AddUserCredentialAsync(
        OracleProvider provider,
        User user,
        Credential credential)
    {
        await using var connection = provider.OpenConnection();
        await AddUserCredentialAsync(provider, connection, user, credential, null)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves the credential collection by the model type's name and delegates to the overload
    /// that takes a collection. There is no connection to open or dispose.
    /// </summary>
    internal static async Task AddUserCredentialAsync(
        MongoDBProvider provider,
        User user,
        Credential credential)
    {
        await AddUserCredentialAsync(
            provider.Store.GetCollection<WorkflowServerUserCredential>(nameof(WorkflowServerUserCredential)),
            user,
            credential).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes the user row through the data-access object, which returns the number of affected
    /// rows. A count of zero means no row had this id and is reported as an exception. Unlike the
    /// role methods, this method takes no tenant id and makes no tenant check.
    /// </summary>
    internal static async Task DeleteUserAsync(
        MSSQLProvider provider, 
        Guid id
    )
    {
        await using var connection = provider.OpenConnection();
        var deletedUsers = await provider.WorkflowServerUser().DeleteAsync(connection, id).ConfigureAwait(false);
        if (deletedUsers == 0) throw new Exception($"User with ID '{id}' not found.");
    }

    /// <summary>
    /// Does the same as the MSSQL overload for PostgreSQL: a zero delete count throws "not found".
    /// </summary>
    internal static async Task DeleteUserAsync(
        PostgreSQLProvider provider, 
        Guid id
    )
    {
        await using var connection = provider.OpenConnection();
        var deletedUsers = await provider.WorkflowServerUser().DeleteAsync(connection, id).ConfigureAwait(false);
        if (deletedUsers == 0) throw new Exception($"User with ID '{id}' not found.");
    }

    /// <summary>
    /// Does the same as the MSSQL overload for MySQL.
    /// </summary>
    internal static async Task DeleteUserAsync(
        MySQLProvider provider, 
        Guid id
    )
    {
        await using var connection = provider.OpenConnection();
        var deletedUsers = await provider.WorkflowServerUser().DeleteAsync(connection, id).ConfigureAwait(false);
        if (deletedUsers == 0) throw new Exception($"User with ID '{id}' not found.");
    }

    /// <summary>
    /// Does the same as the MSSQL overload for Oracle.
    /// </summary>
    internal static async Task DeleteUserAsync(
        OracleProvider provider, 
        Guid id
    )
    {
        await using var connection = provider.OpenConnection();
        var deletedUsers = await provider.WorkflowServerUser().DeleteAsync(connection, id).ConfigureAwait(false);
        if (deletedUsers == 0) throw new Exception($"User with ID '{id}' not found.");
    }

    /// <summary>
    /// Deletes the user document first and then that user's credential documents. These are two
    /// separate calls, so if the second one fails, the user is already gone and the credentials
    /// remain.
    /// </summary>
    internal static async Task DeleteUserAsync(
        MongoDBProvider provider, 
        Guid id
    )
    {
        var userCollection = provider.Store.GetCollection<WorkflowServerUser>(nameof(WorkflowServerUser));
        var credentialCollection = provider.Store.GetCollection<WorkflowServerUserCredential>(nameof(WorkflowServerUserCredential));

        var deletedUsers = await userCollection
            .DeleteOneAsync(x => x.Id == id)
            .ConfigureAwait(false);

        // Throwing here, before the credential delete, means that an unknown id leaves the
        // credential collection untouched.
        if (deletedUsers.DeletedCount == 0) throw new Exception($"User with ID '{id}' not found.");

        // Removes every credential whose UserId matches. Finding none is not treated as an error.
        await credentialCollection
            .DeleteManyAsync(x => x.UserId == id)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Adds one role to a user under an optimistic lock. The method reads the user, rejects a
    /// missing user or a role the user already has, appends the role, and writes the whole user
    /// back on the same connection. It returns the updated in-memory user only if the write matched
    /// the lock that was read.
    /// </summary>
    internal static async Task<User> AddUserToRoleAsync(
        MSSQLProvider provider,
        Guid id,
        string roleName,
        string tenantId
    )
    {
        await using var connection = provider.OpenConnection();

        var user = await provider.WorkflowServerUser().GetUserAsync(connection, id);
        // The null-conditional call skips the tenant check for a missing user, which then falls
        // through to the not-found exception. For a found user, AssertTenantId runs before the
        // roles are examined.
        user?.AssertTenantId(tenantId);

        if (user == null) throw new Exception($"User with ID '{id}' not found.");
        // A duplicate role is rejected, not ignored, so this method never adds the same name to
        // Roles twice.
        if (user.Roles.Contains(roleName)) throw new Exception($"User '{id}' already has '{roleName}' role.");
        
        user.Roles.Add(roleName);

        // Optimistic locking: the old Lock is kept as the write condition and a new Guid is
        // stored. Example: callers X and Y both read Lock A. X writes with condition A and stores
        // B, affecting 1 row. Y's condition A now matches nothing, so Y gets 0 and throws. In that
        // case Y's in-memory user has already been changed but is never returned.
        var oldLock = user.Lock;
        user.Lock = Guid.NewGuid();
        var result = await provider.WorkflowServerUser().UpdateUserAsync(connection, user, oldLock).ConfigureAwait(false);
        if (result == 0) throw new Exception($"Caught concurrency locking exception during the user update. User id: {user.Id} ");

        return user;
    }

    /// <summary>
    /// Does the same as the MSSQL overload for PostgreSQL: it reads, checks the tenant, rejects a
    /// duplicate role, and does a lock-conditioned update that throws when 0 rows are affected.
    /// </summary>
    internal static async Task<User> AddUserToRoleAsync(
        PostgreSQLProvider provider,
        Guid id,
        string roleName,
        string tenantId
    )
    {
        await using var connection = provider.OpenConnection();

        var user = await provider.WorkflowServerUser().GetUserAsync(connection, id);
        user?.AssertTenantId(tenantId);

        if (user == null) throw new Exception($"User with ID '{id}' not found.");
        if (user.Roles.Contains(roleName)) throw new Exception($"User '{id}' already has '{roleName}' role.");

        user.Roles.Add(roleName);

        var oldLock = user.Lock;
        user.Lock = Guid.NewGuid();
        var result = await provider.WorkflowServerUser().UpdateUserAsync(connection, user, oldLock).ConfigureAwait(false);
        if (result == 0) throw new Exception($"Caught concurrency locking exception during the user update. User id: {user.Id} ");

        return user;
    }

    /// <summary>
    /// Does the same as the MSSQL overload for MySQL.
    /// </summary>
    internal static async Task<User> AddUserToRoleAsync(
        MySQLProvider provider,
        Guid id,
        string roleName,
        string tenantId)
    {
        await using var connection = provider.OpenConnection();

        var user = await provider.WorkflowServerUser().GetUserAsync(connection, id);
        user?.AssertTenantId(tenantId);

        if (user == null) throw new Exception($"User with ID '{id}' not found.");
        if (user.Roles.Contains(roleName)) throw new Exception($"User '{id}' already has '{roleName}' role.");

        user.Roles.Add(roleName);

        var oldLock = user.Lock;
        user.Lock = Guid.NewGuid();
        var result = await provider.WorkflowServerUser().UpdateUserAsync(connection, user, oldLock).ConfigureAwait(false);
        if (result == 0) throw new Exception($"Caught concurrency locking exception during the user update. User id: {user.Id} ");

        return user;
    }

    /// <summary>
    /// Does the same as the MSSQL overload for Oracle.
    /// </summary>
    internal static async Task<User> AddUserToRoleAsync(
        OracleProvider provider,
        Guid id,
        string roleName,
        string tenantId
    )
    {
        await using var connection = provider.OpenConnection();

        var user = await provider.WorkflowServerUser().GetUserAsync(connection, id);
        user?.AssertTenantId(tenantId);

        if (user == null) throw new Exception($"User with ID '{id}' not found.");
        if (user.Roles.Contains(roleName)) throw new Exception($"User '{id}' already has '{roleName}' role.");

        user.Roles.Add(roleName);

        var oldLock = user.Lock;
        user.Lock = Guid.NewGuid();
        var result = await provider.WorkflowServerUser().UpdateUserAsync(connection, user, oldLock).ConfigureAwait(false);
        if (result == 0) throw new Exception($"Caught concurrency locking exception during the user update. User id: {user.Id} ");

        return user;
    }

    /// <summary>
    /// Does the same as the SQL overloads for MongoDB, but the write is a single conditional update
    /// on the user document instead of a full row update.
    /// </summary>
    internal static async Task<User> AddUserToRoleAsync(
        MongoDBProvider provider,
        Guid id,
        string roleName,
        string tenantId
    )
    {
        var userCollection = provider.Store.GetCollection<WorkflowServerUser>(nameof(WorkflowServerUser));

        // Matches by id and projects the stored document into the User model through
        // GetModelExpression. FirstOrDefaultAsync yields null when no document matches, which
        // leads to the not-found exception.
        var user = await userCollection
            .Find(x => x.Id == id)
            .Project(WorkflowServerUser.GetModelExpression)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);

        user?.AssertTenantId(tenantId);

        if (user == null) throw new Exception($"User with ID '{id}' not found.");
        if (user.Roles.Contains(roleName)) throw new Exception($"User '{id}' already has '{roleName}' role.");

        user.Roles.Add(roleName);

        var oldLock = user.Lock;
        user.Lock = Guid.NewGuid();
        // The filter requires both the id and the old Lock, so the update applies only if no other
        // writer has changed the lock since the read. Push appends just this role name instead of
        // rewriting the array, and Set stores the new lock.
        var result = await userCollection
            .UpdateOneAsync(x => x.Id == id && x.Lock == oldLock,
                Builders<WorkflowServerUser>.Update.Push(x => x.Roles, roleName).Set(x => x.Lock, user.Lock))
            .ConfigureAwait(false);

        // Every successful match writes a fresh Guid into Lock, so a matched document is always
        // modified. A ModifiedCount of 0 therefore means the filter matched nothing, because the
        // lock changed or the document was removed after the read.
        if (result.ModifiedCount == 0) throw new Exception($"Caught concurrency locking exception during the user update. User id: {user.Id} ");

        return user;
    }

    /// <summary>
    /// Mirrors AddUserToRoleAsync. The method throws if the user is missing, belongs to another
    /// tenant, or does not have the role, and it throws if the row changed after it was read.
    /// </summary>
    internal static async Task<User> RemoveUserFromRoleAsync(
        MSSQLProvider provider,
        Guid id,
        string roleName,
        string tenantId
    )
    {
        // The connection is shared by the read and the conditional update, and it is disposed when
        // the method returns or throws.
        await using var connection = provider.OpenConnection();

        var user = await provider.WorkflowServerUser().GetUserAsync(connection, id);
        user?.AssertTenantId(tenantId);

        if (user == null) throw new Exception($"User with ID '{id}' not found.");
        // A role the user does not have is an error, not a silent no-op, so callers can tell that
        // nothing was changed.
        if (!user.Roles.Contains(roleName)) throw new Exception($"User '{id}' isn't in '{roleName}' role.");

        user.Roles.Remove(roleName);

        var oldLock = user.Lock;
        user.Lock = Guid.NewGuid();
        var result = await provider.WorkflowServerUser().UpdateUserAsync(connection, user, oldLock).ConfigureAwait(false);
        if (result == 0) throw new Exception($"Caught concurrency locking exception during the user update. User id: {user.Id} ");

        return user;
    }

    /// <summary>
    /// Does the same as the MSSQL overload for PostgreSQL: it requires the role to be present,
    /// removes it in memory, and writes under the lock check.
    /// </summary>
    internal static async Task<User> RemoveUserFromRoleAsync(
        PostgreSQLProvider provider,
        Guid id,
        string roleName,
        string tenantId
    )
    {
        await using var connection = provider.OpenConnection();

        var user = await provider.WorkflowServerUser().GetUserAsync(connection, id);
        user?.AssertTenantId(tenantId);

        if (user == null) throw new Exception($"User with ID '{id}' not found.");
        if (!user.Roles.Contains(roleName)) throw new Exception($"User '{id}' isn't in '{roleName}' role.");

        user.Roles.Remove(roleName);
        
        var oldLock = user.Lock;
        user.Lock = Guid.NewGuid();
        var result = await provider.WorkflowServerUser().UpdateUserAsync(connection, user, oldLock).ConfigureAwait(false);
        if (result == 0) throw new Exception($"Caught concurrency locking exception during the user update. User id: {user.Id} ");

        return user;
    }

    /// <summary>
    /// Does the same as the MSSQL overload for MySQL.
    /// </summary>
    internal static async Task<User> RemoveUserFromRoleAsync(
        MySQLProvider provider,
        Guid id,
        string roleName,
        string tenantId
    )
    {
        await using var connection = provider.OpenConnection();

        var user = await provider.WorkflowServerUser().GetUserAsync(connection, id);
        user?.AssertTenantId(tenantId);

        if (user == null) throw new Exception($"User with ID '{id}' not found.");
        if (!user.Roles.Contains(roleName)) throw new Exception($"User '{id}' isn't in '{roleName}' role.");

        user.Roles.Remove(roleName);

        var oldLock = user.Lock;
        user.Lock = Guid.NewGuid();
        var result = await provider.WorkflowServerUser().UpdateUserAsync(connection, user, oldLock).ConfigureAwait(false);
        if (result == 0) throw new Exception($"Caught concurrency locking exception during the user update. User id: {user.Id} ");

        return user;
    }

    /// <summary>
    /// Does the same as the MSSQL overload for Oracle.
    /// </summary>
    internal static async Task<User> RemoveUserFromRoleAsync(
        OracleProvider provider,
        Guid id,
        string roleName,
        string tenantId
    )
    {
        await using var connection = provider.OpenConnection();

        var user = await provider.WorkflowServerUser().GetUserAsync(connection, id);
        user?.AssertTenantId(tenantId);

        if (user == null) throw new Exception($"User with ID '{id}' not found.");
        if (!user.Roles.Contains(roleName)) throw new Exception($"User '{id}' isn't in '{roleName}' role.");

        user.Roles.Remove(roleName);

        var oldLock = user.Lock;
        user.Lock = Guid.NewGuid();
        var result = await provider.WorkflowServerUser().UpdateUserAsync(connection, user, oldLock).ConfigureAwait(false);
        if (result == 0) throw new Exception($"Caught concurrency locking exception during the user update. User id: {user.Id} ");

        return user;
    }

    /// <summary>
    /// Does the same as the SQL overloads for MongoDB, using a lock-conditioned update on the user
    /// document.
    /// </summary>
    internal static async Task<User> RemoveUserFromRoleAsync(
        MongoDBProvider provider,
        Guid id,
        string roleName,
        string tenantId
    )
    {
        var userCollection = provider.Store.GetCollection<WorkflowServerUser>(nameof(WorkflowServerUser));

        var user = await userCollection
            .Find(x => x.Id == id)
            .Project(WorkflowServerUser.GetModelExpression)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);

        // As in the add path, a missing user skips the tenant check and is reported as not found
        // on the next line.
        user?.AssertTenantId(tenantId);

        if (user == null) throw new Exception($"User with ID '{id}' not found.");
        if (!user.Roles.Contains(roleName)) throw new Exception($"User '{id}' isn't in '{roleName}' role.");

        user.Roles.Remove(roleName);

        var oldLock = user.Lock;
        user.Lock = Guid.NewGuid();
        // Unlike the add path, which pushes one name, this Set replaces the whole stored Roles
        // array with the edited in-memory list. The Lock condition in the filter makes sure that
        // list is still based on the current document when it is written.
        var result = await userCollection
            .UpdateOneAsync(
                x => x.Id == id && x.Lock == oldLock,
                Builders<WorkflowServerUser>.Update.Set(x => x.Roles, user.Roles).Set(x => x.Lock, user.Lock))
            .ConfigureAwait(false);

        // For the same reason as in the add path, 0 modified documents means the lock or the
        // document changed after the read, and the in-memory user is not returned.
        if (result.ModifiedCount == 0) throw new Exception($"Caught concurrency locking exception during the user update. User id: {user.Id} ");

        return user;
    }

    #endregion Users
}
