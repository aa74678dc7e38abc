/*
 * Recalculates per-process inbox entries and removes history rows that have no transition time,
 * across the SQL Server, PostgreSQL, MySQL, Oracle and MongoDB persistence providers. Each public
 * entry point pattern-matches the runtime's PersistenceProvider and forwards to an overload for
 * that provider, throwing for any other provider type. RecalcInboxAsync pages through process
 * instances and, for each process that still exists, refreshes an obsolete scheme, deletes the
 * process's inbox rows, then inserts one inbox row per actor returned by
 * GetAllActorsForDirectCommandTransitionsAsync. The fill step only inserts, so the delete must run
 * before it to avoid duplicate entries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using MongoDB.Driver;
using MySqlConnector;
using Npgsql;
using NpgsqlTypes;
using RenvoVio.Workflow.Core.Entities;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.Workflow.MongoDB;
using RenvoVio.Workflow.MySQL;
using RenvoVio.Workflow.Oracle;
using RenvoVio.Workflow.PostgreSQL;
using RenvoVio.WorkflowServer.Model;
using RenvoVio.WorkflowServer.Model.MongoDB;
using WorkflowInbox = RenvoVio.WorkflowServer.Model.MongoDB.WorkflowInbox;
using WorkflowServerProcessHistory = RenvoVio.WorkflowServer.Model.MongoDB.WorkflowServerProcessHistory;
using RenvoVio.WorkflowServer.Model.MSSQL;
using RenvoVio.WorkflowServer.Model.MySQL;
using RenvoVio.WorkflowServer.Model.PostgreSQL;
using Oracle.ManagedDataAccess.Client;
using RenvoVio.WorkflowServer.Model.Oracle;

namespace RenvoVio.WorkflowServer;

public static partial class DatabaseOperations
{
    /// <summary>
    /// processId is passed unchanged into the instance query options as its filter, and the
    /// skip/take paging is driven by the total count that each page reports.
    /// </summary>
    public static async Task RecalcInboxAsync(WorkflowRuntime wfruntime, Guid? processId)
    {
        // Page size for the instance query. With a reported count of 2500, pages are read at Skip
        // 0, 1000 and 2000, and the loop stops once currentPos reaches 2500.
        const int buffersize = 1000;
        int currentPos = 0;
        long count = 0;

        // A do-while loop, so at least one query is always issued, even when there are no
        // instances, and count is refreshed from every page.
        do
        {
            var res = await GetInstancesAsync(wfruntime,
                    new DatabaseOperationsInstanceOptions()
                        { Skip = currentPos, Take = buffersize, ProcessId = processId })
                .ConfigureAwait(false);

            count = res.count;

            // The Id value is cast with as Guid? and then GetValueOrDefault, so a null or non-Guid
            // Id becomes Guid.Empty instead of throwing; a row with no "Id" key still throws from
            // the dictionary indexer.
            var ids = res.items.Select((Dictionary<string, object> i) => (i["Id"] as Guid?).GetValueOrDefault()).ToList();
            // The offset advances by the number of rows actually returned, not by buffersize, so a
            // short last page ends exactly at the count.
            currentPos += ids.Count;

            foreach (var id in ids)
            {
                try
                {
                    // Ids whose process no longer exists are skipped silently rather than treated
                    // as errors.
                    if (await wfruntime.IsProcessExistsAsync(id).ConfigureAwait(false))
                    {
                        // The scheme update runs before the inbox is rebuilt, so the actor lookup
                        // in the fill step happens after any scheme refresh.
                        await wfruntime.UpdateSchemeIfObsoleteAsync(id).ConfigureAwait(false);
                        // Delete comes before fill because fill only inserts; reversing or
                        // dropping this step would leave stale or duplicated inbox rows.
                        await DropWorkflowInboxAsync(wfruntime, id).ConfigureAwait(false);
                        await FillInboxAsync(wfruntime, id).ConfigureAwait(false);
                    }
                }
                catch (Exception e)
                {
                    // The first failure aborts the whole recalculation. Processes handled earlier
                    // keep their new inboxes, and the original exception is kept as the inner
                    // exception together with the failing id.
                    throw new Exception($"Unable to calculate the inbox for process Id = {id}", e);
                }
            }
        } while (count > currentPos);
    }

    /// <summary>
    /// Adapter for process status change events: it takes only the process id from the event args
    /// and runs the insert-only fill, with no preceding delete.
    /// </summary>
    public static Task FillInboxAsync(WorkflowRuntime wfruntime, ProcessStatusChangedEventArgs e)
    {
        Guid id = e.ProcessId;
        return FillInboxAsync(wfruntime, id);
    }

    /// <summary>
    /// Routes to the provider-specific fill overload by runtime type; any provider not matched here
    /// throws.
    /// </summary>
    private static Task FillInboxAsync(WorkflowRuntime wfruntime, Guid processId)
    {
        switch (wfruntime.PersistenceProvider)
        {
            case MSSQLProvider provider:
                return FillInboxAsync(wfruntime, provider, processId);

            case PostgreSQLProvider provider1:
                return FillInboxAsync(wfruntime, provider1, processId);

            case MySQLProvider provider2:
                return FillInboxAsync(wfruntime, provider2, processId);

            case OracleProvider provider3:
                return FillInboxAsync(wfruntime, provider3, processId);

            case MongoDBProvider provider4:
                return FillInboxAsync(wfruntime, provider4, processId);

            default:
                throw new Exception("This provider is unsupported!");
        }
    }

    /// <summary>
    /// The actor list is fetched before any connection is opened, so a null or empty list returns
    /// without touching the database. One connection is shared by all inserts, and each row is
    /// written separately with no transaction, so a failure partway through leaves the rows already
    /// inserted.
    /// </summary>
    private static async Task FillInboxAsync(WorkflowRuntime wfruntime, MSSQLProvider provider, Guid processId)
    {
        var actors = await wfruntime
            .GetAllActorsForDirectCommandTransitionsAsync(processId, false)
            .ConfigureAwait(false);

        if (actors is null || !actors.Any())
        {
            return;
        }

        // Disposed by await using when the method returns, after the last insert.
        await using var connection = provider.OpenConnection();
        foreach (var id in actors)
        {
            // Each actor gets a row with a fresh Id, the local DateTime.Now as AddingDate and an
            // empty AvailableCommands string.
            var inbox = new InboxEntity
            {
                Id = Guid.NewGuid(),
                IdentityId = id,
                ProcessId = processId,
                AddingDate = DateTime.Now,
                AvailableCommands = ""
            };
            // One insert per actor, so an actor listed twice produces two inbox rows.
            await provider.WorkflowInbox.InsertAsync(connection, inbox).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Same steps as the SQL Server overload, using an NpgsqlConnection and the PostgreSQL
    /// provider's inbox object.
    /// </summary>
    private static async Task FillInboxAsync(WorkflowRuntime wfruntime, PostgreSQLProvider provider, Guid processId)
    {
        var actors = await wfruntime
            .GetAllActorsForDirectCommandTransitionsAsync(processId, false)
            .ConfigureAwait(false);

        if (actors is null || !actors.Any())
        {
            return;
        }

        await using NpgsqlConnection connection = provider.OpenConnection();
        foreach (var id in actors)
        {
            var inbox = new InboxEntity
            {
                Id = Guid.NewGuid(),
                IdentityId = id,
                ProcessId = processId,
                AddingDate = DateTime.Now,
                AvailableCommands = ""
            };
            await provider.WorkflowInbox.InsertAsync(connection, inbox).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Same steps as the SQL Server overload, using a MySqlConnection and the MySQL provider's
    /// inbox object.
    /// </summary>
    private static async Task FillInboxAsync(WorkflowRuntime wfruntime, MySQLProvider provider, Guid processId)
    {
        var actors = await wfruntime
            .GetAllActorsForDirectCommandTransitionsAsync(processId, false)
            .ConfigureAwait(false);

        if (actors is null || !actors.Any())
        {
            return;
        }

        await using MySqlConnection connection = provider.OpenConnection();
        foreach (var id in actors)
        {
            var inbox = new InboxEntity
            {
                Id = Guid.NewGuid(),
                IdentityId = id,
                ProcessId = processId,
                AddingDate = DateTime.Now,
                AvailableCommands = ""
            };
            await provider.WorkflowInbox.InsertAsync(connection, inbox).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Same steps as the SQL Server overload, using an OracleConnection and the Oracle provider's
    /// inbox object.
    /// </summary>
    private static async Task FillInboxAsync(WorkflowRuntime wfruntime, OracleProvider provider, Guid processId)
    {
        var actors = await wfruntime
            .GetAllActorsForDirectCommandTransitionsAsync(processId, false)
            .ConfigureAwait(false);

        if (actors is null || !actors.Any())
        {
            return;
        }

        await using OracleConnection connection = provider.OpenConnection();
        foreach (var id in actors)
        {
            var inbox = new InboxEntity
            {
                Id = Guid.NewGuid(),
                IdentityId = id,
                ProcessId = processId,
                AddingDate = DateTime.Now,
                AvailableCommands = ""
            };
            await provider.WorkflowInbox.InsertAsync(connection, inbox).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The MongoDB variant writes to the "WorkflowInbox" collection in the provider's Store rather
    /// than through a connection, and it still returns early on a null or empty actor list.
    /// </summary>
    private static async Task FillInboxAsync(WorkflowRuntime wfruntime, MongoDBProvider provider, Guid processId)
    {
        var actors = await wfruntime
            .GetAllActorsForDirectCommandTransitionsAsync(processId, false)
            .ConfigureAwait(false);

        if (actors is null || !actors.Any())
        {
            return;
        }

        var collection = provider.Store.GetCollection<WorkflowInbox>("WorkflowInbox");
        foreach (var id in actors)
        {
            // Only Id, IdentityId and ProcessId are set here. AddingDate and AvailableCommands
            // keep whatever defaults the MongoDB model type gives them.
            var inbox = new WorkflowInbox
            {
                Id = Guid.NewGuid(), IdentityId = id, ProcessId = processId
            };
            // Each document is inserted with its own InsertOneAsync call, so an error partway
            // through keeps the earlier documents.
            await collection.InsertOneAsync(inbox).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Deletes every inbox entry for the process on the configured provider; deleting zero rows is
    /// not an error.
    /// </summary>
    public static Task DropWorkflowInboxAsync(WorkflowRuntime wfruntime, Guid processId)
    {
        switch (wfruntime.PersistenceProvider)
        {
            case MSSQLProvider provider:
                return DropWorkflowInboxAsync(provider, processId);

            case PostgreSQLProvider provider:
                return DropWorkflowInboxAsync(provider, processId);

            case MySQLProvider provider:
                return DropWorkflowInboxAsync(provider, processId);

            case OracleProvider provider:
                return DropWorkflowInboxAsync(provider, processId);

            case MongoDBProvider provider:
                return DropWorkflowInboxAsync(provider, processId);

            default:
                throw new Exception("This provider is unsupported!");
        }
    }

    private static async Task DropWorkflowInboxAsync(MSSQLProvider provider, Guid processId)
    {
        // The connection is opened explicitly only if OpenConnection returned it in a non-open
        // state, so either result works here.
        await using var connection = provider.OpenConnection();

        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync().ConfigureAwait(false);
        }

        // Only the table name is interpolated from the provider's ObjectName. The process id is
        // bound as a UniqueIdentifier parameter.
        await using var command = new SqlCommand($"DELETE FROM {provider.WorkflowInbox.ObjectName} WHERE ProcessId = @processId",
            connection);
        var parameter = new SqlParameter("processId", SqlDbType.UniqueIdentifier) { Value = processId };
        command.Parameters.Add(parameter);
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    private static async Task DropWorkflowInboxAsync(PostgreSQLProvider provider, Guid processId)
    {
        await using NpgsqlConnection connection = provider.OpenConnection();

        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync().ConfigureAwait(false);
        }

        // The column is double-quoted because PostgreSQL folds unquoted identifiers to lower case,
        // and the mixed-case "ProcessId" column would otherwise not be found.
        await using var command = new NpgsqlCommand($"DELETE FROM {provider.WorkflowInbox.ObjectName} WHERE \"ProcessId\" = @processId",
            connection);
        var parameter = new NpgsqlParameter("processId", NpgsqlDbType.Uuid) { Value = processId };
        command.Parameters.Add(parameter);
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    private static async Task DropWorkflowInboxAsync(MySQLProvider provider, Guid processId)
    {
        await using MySqlConnection connection = provider.OpenConnection();

        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync().ConfigureAwait(false);
        }

        // MySQL uses DbTableName rather than ObjectName and backtick-quotes the column, and the id
        // parameter is declared as Binary.
        await using var command = new MySqlCommand($"DELETE FROM {provider.WorkflowInbox.DbTableName} WHERE `ProcessId` = @processId",
            connection);
        var parameter = new MySqlParameter("processId", MySqlDbType.Binary) { Value = processId };
        command.Parameters.Add(parameter);
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    private static async Task DropWorkflowInboxAsync(OracleProvider provider, Guid processId)
    {
        await using OracleConnection connection = provider.OpenConnection();

        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync().ConfigureAwait(false);
        }

        await using var command = new OracleCommand($"DELETE FROM {provider.WorkflowInbox.ObjectName} WHERE ProcessId = :processId",
            connection);
        // Oracle binds with the :name syntax, and the id is sent as RAW bytes from
        // Guid.ToByteArray. That method uses .NET's mixed-endian byte order, so stored ids must
        // use the same layout to match.
        var parameter = new OracleParameter("processId", OracleDbType.Raw) { Value = processId.ToByteArray() };
        command.Parameters.Add(parameter);
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    private static async Task DropWorkflowInboxAsync(MongoDBProvider provider, Guid processId)
    {
        // Removes all inbox documents for the process in a single DeleteMany call.
        await provider.Store.GetCollection<WorkflowInbox>("WorkflowInbox")
            .DeleteManyAsync(x => x.ProcessId == processId).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes the process's history rows whose TransitionTime is null, keeping the rows that
    /// already record a transition time.
    /// </summary>
    public static Task DeleteEmptyPreHistoryAsync(WorkflowRuntime wfruntime, Guid processId)
    {
        switch (wfruntime.PersistenceProvider)
        {
            case MSSQLProvider provider:
                return DeleteEmptyPreHistoryAsync(provider, processId);

            case PostgreSQLProvider provider:
                return DeleteEmptyPreHistoryAsync(provider, processId);

            case MySQLProvider provider:
                return DeleteEmptyPreHistoryAsync(provider, processId);

            case OracleProvider provider:
                return DeleteEmptyPreHistoryAsync(provider, processId);

            case MongoDBProvider provider:
                return DeleteEmptyPreHistoryAsync(provider, processId);

            default:
                throw new Exception("This provider is unsupported!");
        }
    }

    private static async Task DeleteEmptyPreHistoryAsync(MSSQLProvider provider, Guid processId)
    {
        // The same open-if-needed connection handling as the inbox delete methods.
        await using var connection = provider.OpenConnection();

        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync().ConfigureAwait(false);
        }

        // The history table name comes from the provider's WorkflowServerProcessHistory() object,
        // and the IS NULL condition limits the delete to rows without a transition time.
        await using var command = new SqlCommand($"DELETE FROM {provider.WorkflowServerProcessHistory().ObjectName} WHERE ProcessId = @processId AND TransitionTime IS NULL",
            connection);
        var parameter = new SqlParameter("processId", SqlDbType.UniqueIdentifier) { Value = processId };
        command.Parameters.Add(parameter);
        await command.ExecuteNonQueryAsync();
    }

    private static async Task DeleteEmptyPreHistoryAsync(PostgreSQLProvider provider, Guid processId)
    {
        await using NpgsqlConnection connection = provider.OpenConnection();

        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync().ConfigureAwait(false);
        }

        // Identifiers are quoted for the same case-folding reason as in the PostgreSQL inbox
        // delete.
        await using var command = new NpgsqlCommand($"DELETE FROM {provider.WorkflowServerProcessHistory().ObjectName} WHERE \"ProcessId\" = @processId AND \"TransitionTime\" IS NULL",
            connection);
        var parameter = new NpgsqlParameter("processId", NpgsqlDbType.Uuid) { Value = processId };
        command.Parameters.Add(parameter);
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }


    private static async Task DeleteEmptyPreHistoryAsync(MySQLProvider provider, Guid processId)
    {
        await using MySqlConnection connection = provider.OpenConnection();

        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync().ConfigureAwait(false);
        }

        // The same backtick quoting, DbTableName and Binary parameter as the MySQL inbox delete.
        await using var command = new MySqlCommand($"DELETE FROM {provider.WorkflowServerProcessHistory().DbTableName} WHERE `ProcessId` = @processId AND `TransitionTime` IS NULL",
            connection);
        var parameter = new MySqlParameter("processId", MySqlDbType.Binary) { Value = processId };
        command.Parameters.Add(parameter);
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    private static async Task DeleteEmptyPreHistoryAsync(OracleProvider provider, Guid processId)
    {
        await using OracleConnection connection = provider.OpenConnection();

        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync().ConfigureAwait(false);
        }

        await using var command = new OracleCommand($"DELETE FROM {provider.WorkflowServerProcessHistory().ObjectName} WHERE ProcessId = :processId AND TransitionTime IS NULL",
            connection);
        // The id is bound as RAW bytes from ToByteArray, matching the Oracle inbox delete.
        var parameter = new OracleParameter("processId", OracleDbType.Raw) { Value = processId.ToByteArray() };
        command.Parameters.Add(parameter);
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    private static async Task DeleteEmptyPreHistoryAsync(MongoDBProvider provider, Guid processId)
    {
        // Targets the "WorkflowServerProcessHistory" collection and matches only documents for
        // this process whose TransitionTime is null.
        await provider.Store.GetCollection<WorkflowServerProcessHistory>("WorkflowServerProcessHistory")
            .DeleteManyAsync(x => x.ProcessId == processId && x.TransitionTime == null).ConfigureAwait(false);
    }

    /// <summary>
    /// Produces the per-scheme report list, dispatched by provider type like the other entry points
    /// and throwing for any other provider.
    /// </summary>
    public static Task<List<WorkflowReportBySchemes>> WorkflowReportBySchemesAsync(WorkflowRuntime wfruntime)
    {
        switch (wfruntime.PersistenceProvider)
        {
            case MSSQLProvider provider:
                return WorkflowReportBySchemesAsync(provider);

            case PostgreSQLProvider provider:
                return WorkflowReportBySchemesAsync(provider);

            case MySQLProvider provider:
                return WorkflowReportBySchemesAsync(provider);

            case OracleProvider provider:
                return WorkflowReportBySchemesAsync(provider);

            case MongoDBProvider provider:
                return WorkflowReportBySchemesAsync(provider);

            default:
                throw new Exception("This provider is unsupported!");
        }
    }
}
