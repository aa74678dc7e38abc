/*
 * Records workflow transitions in a process-history store for each supported persistence backend.
 * WriteProcessHistoryAsync adds an open row for a transition that the given identities may take.
 * That row holds the allowed employee names and leaves TransitionTime and IdentityId unset.
 * UpdateProcessHistoryAsync is the only public entry here; it picks the overload for the runtime's
 * provider type, which closes the open row whose process id, initial state and destination state
 * match, or inserts a new stamped row when none matches. Both paths build state names the same
 * way, so a row is matched only when localization gives the same strings at write time and at
 * update time.
 */
using Microsoft.Data.SqlClient;
using Npgsql;
using RenvoVio.WorkflowServer.Model.Entity;
using RenvoVio.WorkflowServer.Model.MongoDB;
using WorkflowServerProcessHistory = RenvoVio.WorkflowServer.Model.MongoDB.WorkflowServerProcessHistory;
using RenvoVio.WorkflowServer.Model.MSSQL;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.DbPersistence;
using RenvoVio.Workflow.MongoDB;
using RenvoVio.Workflow.MySQL;
using RenvoVio.Workflow.Oracle;
using RenvoVio.Workflow.PostgreSQL;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Driver;
using MySqlConnector;
using Oracle.ManagedDataAccess.Client;
using RenvoVio.WorkflowServer.Model.PostgreSQL;
using RenvoVio.WorkflowServer.Model.Oracle;
using RenvoVio.WorkflowServer.Model.MySQL;

namespace RenvoVio.WorkflowServer
{
    public static partial class DatabaseOperations
    {
        /// <summary>
        /// Writes one open history row to PostgreSQL for the transition described by
        /// processInstance. Localized state and command names are resolved through the runtime
        /// first, and the row is then inserted through the provider's process-history accessor.
        /// </summary>
        private static async Task WriteProcessHistoryAsync(WorkflowRuntime wfruntime, PostgreSQLProvider provider,
            Workflow.Core.Model.ProcessInstance processInstance)
        {
            // A null IdentityIds means no row is written at all. An empty collection still passes
            // this check and writes a row.
            if (processInstance.IdentityIds == null)
            {
                return;
            }

            // A blank CurrentState (null, empty or whitespace) falls back to the raw
            // CurrentActivityName without localization. For example, CurrentState "Draft" becomes
            // whatever GetLocalizedStateNameAsync returns for "Draft", while a blank one stores
            // the activity name as is.
            var currentstate = string.IsNullOrWhiteSpace(processInstance.CurrentState)
                ? processInstance.CurrentActivityName
                : await wfruntime.GetLocalizedStateNameAsync(processInstance.ProcessId, processInstance.CurrentState).ConfigureAwait(false);
            // When ExecutedActivityState is blank, ExecutedActivity must be non-null, because its
            // Name is read directly.
            var nextState = string.IsNullOrWhiteSpace(processInstance.ExecutedActivityState)
                ? processInstance.ExecutedActivity.Name
                : await wfruntime.GetLocalizedStateNameAsync(processInstance.ProcessId, processInstance.ExecutedActivityState).ConfigureAwait(false);
            // The command name is localized whether or not CurrentCommand is empty. The stored
            // value is whatever the runtime returns for it.
            var command = await wfruntime.GetLocalizedCommandNameAsync(processInstance.ProcessId, processInstance.CurrentCommand).ConfigureAwait(false);

            
            // The connection is disposed by await using when the method returns, which happens
            // after the insert at the end has completed.
            await using var connection = provider.OpenConnection();
            
            // TransitionTime and IdentityId are left unset here. The update path later finds this
            // row by looking for a null TransitionTime together with the same process id and state
            // names.
            var history = new WorkflowServerProcessHistoryEntity
            {
                Id = Guid.NewGuid(),
                AllowedToEmployeeNames = await GetAllowedToEmployeeNamesAsync(wfruntime, processInstance.IdentityIds).ConfigureAwait(false),
                DestinationState = nextState,
                ProcessId = processInstance.ProcessId,
                InitialState = currentstate,
                Command = command
            };

            // Inserts on the connection opened above; this is the only database write in this
            // method.
            await provider.WorkflowServerProcessHistory().InsertAsync(connection, history).ConfigureAwait(false);
        }

        /// <summary>
        /// MySQL counterpart of the PostgreSQL writer, with the same null check, name resolution
        /// and row shape.
        /// </summary>
        private static async Task WriteProcessHistoryAsync(WorkflowRuntime wfruntime, MySQLProvider provider,
            Workflow.Core.Model.ProcessInstance processInstance)
        {
            // As in every writer, null IdentityIds ends the call before any name lookup or
            // connection is made.
            if (processInstance.IdentityIds == null)
            {
                return;
            }

            // Must use the same fallback and localization as UpdateProcessHistoryAsync, or the
            // later lookup will not find this row.
            var currentstate = string.IsNullOrWhiteSpace(processInstance.CurrentState)
                ? processInstance.CurrentActivityName
                : await wfruntime.GetLocalizedStateNameAsync(processInstance.ProcessId, processInstance.CurrentState).ConfigureAwait(false);
            var nextState = string.IsNullOrWhiteSpace(processInstance.ExecutedActivityState)
                ? processInstance.ExecutedActivity.Name
                : await wfruntime.GetLocalizedStateNameAsync(processInstance.ProcessId, processInstance.ExecutedActivityState).ConfigureAwait(false);
            var command = await wfruntime.GetLocalizedCommandNameAsync(processInstance.ProcessId, processInstance.CurrentCommand).ConfigureAwait(false);

            
            // Opened before the allowed-names lookup below, so it stays open while that await
            // runs.
            await using var connection = provider.OpenConnection();
            // Id is a fresh Guid, so repeated calls for the same transition add separate open rows
            // rather than replacing one.
            var history = new WorkflowServerProcessHistoryEntity
            {
                Id = Guid.NewGuid(),
                AllowedToEmployeeNames = await GetAllowedToEmployeeNamesAsync(wfruntime, processInstance.IdentityIds).ConfigureAwait(false),
                DestinationState = nextState,
                ProcessId = processInstance.ProcessId,
                InitialState = currentstate,
                Command = command
            };

            await provider.WorkflowServerProcessHistory().InsertAsync(connection, history).ConfigureAwait(false);
        }

        /// <summary>
        /// Oracle counterpart of the PostgreSQL writer, with the same null check, name resolution
        /// and row shape.
        /// </summary>
        private static async Task WriteProcessHistoryAsync(WorkflowRuntime wfruntime, OracleProvider provider,
            Workflow.Core.Model.ProcessInstance processInstance)
        {
            if (processInstance.IdentityIds == null)
            {
                return;
            }

            // CurrentActivityName is stored unlocalized when CurrentState is blank, matching what
            // the updater computes for the same instance.
            var currentstate = string.IsNullOrWhiteSpace(processInstance.CurrentState)
                ? processInstance.CurrentActivityName
                : await wfruntime.GetLocalizedStateNameAsync(processInstance.ProcessId, processInstance.CurrentState).ConfigureAwait(false);
            var nextState = string.IsNullOrWhiteSpace(processInstance.ExecutedActivityState)
                ? processInstance.ExecutedActivity.Name
                : await wfruntime.GetLocalizedStateNameAsync(processInstance.ProcessId, processInstance.ExecutedActivityState).ConfigureAwait(false);
            var command = await wfruntime.GetLocalizedCommandNameAsync(processInstance.ProcessId, processInstance.CurrentCommand).ConfigureAwait(false);

            
            // Disposed automatically when the method leaves, through await using.
            await using var connection = provider.OpenConnection();
            var history = new WorkflowServerProcessHistoryEntity
            {
                Id = Guid.NewGuid(),
                AllowedToEmployeeNames = await GetAllowedToEmployeeNamesAsync(wfruntime, processInstance.IdentityIds).ConfigureAwait(false),
                DestinationState = nextState,
                ProcessId = processInstance.ProcessId,
                InitialState = currentstate,
                Command = command
            };

            // Inserts through the Oracle provider's history accessor on the connection opened
            // above.
            await provider.WorkflowServerProcessHistory().InsertAsync(connection, history).ConfigureAwait(false);
        }

        /// <summary>
        /// MongoDB counterpart of the writers. It uses the provider's Store instead of a connection
        /// and builds the MongoDB model type rather than the SQL entity.
        /// </summary>
        private static async Task WriteProcessHistoryAsync(WorkflowRuntime wfruntime, MongoDBProvider provider,
            Workflow.Core.Model.ProcessInstance processInstance)
        {
            // Null IdentityIds skips the write, as in the SQL writers.
            if (processInstance.IdentityIds == null)
            {
                return;
            }

            // Names are built exactly as in UpdateProcessHistoryAsync, because that method matches
            // documents on these strings.
            var currentstate = string.IsNullOrWhiteSpace(processInstance.CurrentState)
                ? processInstance.CurrentActivityName
                : await wfruntime.GetLocalizedStateNameAsync(processInstance.ProcessId, processInstance.CurrentState).ConfigureAwait(false);
            var nextState = string.IsNullOrWhiteSpace(processInstance.ExecutedActivityState)
                ? processInstance.ExecutedActivity.Name
                : await wfruntime.GetLocalizedStateNameAsync(processInstance.ProcessId, processInstance.ExecutedActivityState).ConfigureAwait(false);
            // Localized command name; CurrentCommand may be empty here, since only the updater
            // checks it.
            var command = await wfruntime.GetLocalizedCommandNameAsync(processInstance.ProcessId, processInstance.CurrentCommand).ConfigureAwait(false);

            // WorkflowServerProcessHistory here is the MongoDB model, through the alias in the
            // usings. TransitionTime is not set, so the document stays open for the updater's null
            // check.
            var history = new WorkflowServerProcessHistory
            {
                Id = Guid.NewGuid(),
                AllowedToEmployeeNames = await GetAllowedToEmployeeNamesAsync(wfruntime, processInstance.IdentityIds).ConfigureAwait(false),
                DestinationState = nextState,
                ProcessId = processInstance.ProcessId,
                InitialState = currentstate,
                Command = command
            };

            // The collection name must equal the one in the MongoDB UpdateProcessHistoryAsync, or
            // the updater will never see these documents. The insert call here is synchronous,
            // unlike the SQL writers.
            provider.Store.GetCollection<WorkflowServerProcessHistory>("WorkflowServerProcessHistory").InsertOne(history);
        }

        /// <summary>
        /// Public entry point that records a completed transition for pi, on whichever backend the
        /// runtime was configured with.
        /// </summary>
        public static Task UpdateProcessHistoryAsync(WorkflowRuntime wfruntime, Workflow.Core.Model.ProcessInstance pi)
        {
            // Pattern-matches on the runtime type of PersistenceProvider to pick the typed
            // overload. Each case hands the typed provider to its overload and returns that
            // overload's task.
            switch (wfruntime.PersistenceProvider)
            {
                case MSSQLProvider mssqlProvider:
                    return UpdateProcessHistoryAsync(wfruntime, mssqlProvider, pi);
                case PostgreSQLProvider postgreSQLProvider:
                    return UpdateProcessHistoryAsync(wfruntime, postgreSQLProvider, pi);
                case MySQLProvider mySQLProvider:
                    return UpdateProcessHistoryAsync(wfruntime, mySQLProvider, pi);
                case OracleProvider oracleProvider:
                    return UpdateProcessHistoryAsync(wfruntime, oracleProvider, pi);
                case MongoDBProvider mongoDbProvider:
                    return UpdateProcessHistoryAsync(wfruntime, mongoDbProvider, pi);
                // A null provider matches no type pattern, so it lands here as well.
                default:
                    // The exception is thrown when this method is called, not stored in a returned
                    // task, because this method is not async.
                    throw new Exception("This provider is unsupported!");
            }
        }

        /// <summary>
        /// Closes the open SQL Server history row for this transition, or inserts an already-closed
        /// row when none exists. The row is stamped with the command or timer name, the local time
        /// and the acting identity.
        /// </summary>
        private static async Task UpdateProcessHistoryAsync(WorkflowRuntime wfruntime, MSSQLProvider provider,
            Workflow.Core.Model.ProcessInstance processInstance)
        {
            // A null or empty CurrentCommand records nothing, and this check runs before the timer
            // check, so a timer transition with no command is not recorded either.
            if (string.IsNullOrEmpty(processInstance.CurrentCommand))
            {
                return;
            }

            // Computed exactly as in the writers, since the lookup below compares these strings
            // for equality with the stored InitialState and DestinationState.
            var currentstate = string.IsNullOrWhiteSpace(processInstance.CurrentState)
                ? processInstance.CurrentActivityName
                : await wfruntime.GetLocalizedStateNameAsync(processInstance.ProcessId, processInstance.CurrentState).ConfigureAwait(false);
            // ExecutedActivity must be non-null whenever ExecutedActivityState is blank.
            var nextState = string.IsNullOrWhiteSpace(processInstance.ExecutedActivityState)
                ? processInstance.ExecutedActivity.Name
                : await wfruntime.GetLocalizedStateNameAsync(processInstance.ProcessId, processInstance.ExecutedActivityState).ConfigureAwait(false);
            var command = await wfruntime.GetLocalizedCommandNameAsync(processInstance.ProcessId, processInstance.CurrentCommand).ConfigureAwait(false);
            // Any non-empty ExecutedTimer marks the transition as timer-driven, and the Command
            // text then changes below.
            var isTimer = !string.IsNullOrEmpty(processInstance.ExecutedTimer);

            // The connection serves both the lookup and the following insert or update, and is
            // disposed on return.
            await using var connection = provider.OpenConnection();
            
            var parameters = new List<SqlParameter>();
            // The id is typed explicitly as UniqueIdentifier; the two state parameters take their
            // types from their string values.
            var idParam = new SqlParameter("processId", SqlDbType.UniqueIdentifier) { Value = processInstance.ProcessId };
            parameters.Add(idParam);
            parameters.Add(new SqlParameter("initialState", currentstate));
            parameters.Add(new SqlParameter("destinationState", nextState));

            // The table name is interpolated from ObjectName, while all values travel as
            // parameters. Only rows with no TransitionTime qualify, so a transition that was
            // already stamped is never overwritten, and when several open rows match, only the
            // first returned is stamped.
            var historyItem = (await provider.WorkflowServerProcessHistory()
                    .SelectAsync(connection, $"SELECT * FROM {provider.WorkflowServerProcessHistory().ObjectName} WHERE [ProcessId] = @processId AND [TransitionTime] IS NULL AND [InitialState] = @initialState AND [DestinationState] = @destinationState",
                        parameters.ToArray()).ConfigureAwait(false))
                .FirstOrDefault();

            var isnew = false;
            // No open row exists, for example when the writer skipped because IdentityIds was
            // null. A fresh row with empty AllowedToEmployeeNames is then built, so the transition
            // still appears in the history.
            if (historyItem == null)
            {
                historyItem = new WorkflowServerProcessHistoryEntity
                {
                    Id = Guid.NewGuid(),
                    AllowedToEmployeeNames = string.Empty,
                    DestinationState = nextState,
                    ProcessId = processInstance.ProcessId,
                    InitialState = currentstate
                };

                isnew = true;
            }

            // For example, ExecutedTimer "T1" gives Command "Timer: T1"; with no timer, the
            // localized command name is stored.
            historyItem.Command = !isTimer ? command : $"Timer: {processInstance.ExecutedTimer}";
            // DateTime.Now stores server local time, not UTC. Setting it is also what removes the
            // row from future open-row lookups.
            historyItem.TransitionTime = DateTime.Now;
            // IdentityId is copied as is from the instance, for new rows and updated rows alike.
            historyItem.IdentityId = processInstance.IdentityId;

            // New rows are inserted; matched rows are updated in place through the accessor,
            // keeping their Id and allowed names.
            if (isnew)
                await provider.WorkflowServerProcessHistory().InsertAsync(connection, historyItem).ConfigureAwait(false);
            else
                await provider.WorkflowServerProcessHistory().UpdateAsync(connection, historyItem).ConfigureAwait(false);
        }

        /// <summary>
        /// PostgreSQL variant of the stamp. A blank state falls back to the activity name, as when
        /// the pending row was written.
        /// </summary>
        private static async Task UpdateProcessHistoryAsync(WorkflowRuntime wfruntime, PostgreSQLProvider provider,
            Workflow.Core.Model.ProcessInstance processInstance)
        {
            // Without a command nothing is stamped, timer transitions included.
            if (string.IsNullOrEmpty(processInstance.CurrentCommand))
            {
                return;
            }

            // Must match the writer's computation, since equality on these strings selects the
            // open row.
            var currentstate = string.IsNullOrWhiteSpace(processInstance.CurrentState)
                ? processInstance.CurrentActivityName
                : await wfruntime.GetLocalizedStateNameAsync(processInstance.ProcessId, processInstance.CurrentState).ConfigureAwait(false);
            var nextState = string.IsNullOrWhiteSpace(processInstance.ExecutedActivityState)
                ? processInstance.ExecutedActivity.Name
                : await wfruntime.GetLocalizedStateNameAsync(processInstance.ProcessId, processInstance.ExecutedActivityState).ConfigureAwait(false);
            var command = await wfruntime.GetLocalizedCommandNameAsync(processInstance.ProcessId, processInstance.CurrentCommand).ConfigureAwait(false);
            // Decides only the Command text; the lookup and the time stamp do not depend on it.
            var isTimer = !string.IsNullOrEmpty(processInstance.ExecutedTimer);

            await using var connection = provider.OpenConnection();
            
            var parameters = new List<NpgsqlParameter>();
            // The id is bound as a PostgreSQL uuid; the state parameters infer their types from
            // their string values.
            var idParam = new NpgsqlParameter("processId", NpgsqlTypes.NpgsqlDbType.Uuid) { Value = processInstance.ProcessId };
            parameters.Add(idParam);
            parameters.Add(new NpgsqlParameter("initialState", currentstate));
            parameters.Add(new NpgsqlParameter("destinationState", nextState));

            // Identifiers are double-quoted for PostgreSQL and values are bound as @ parameters.
            // The first open row that matches is taken.
            var historyItem = (await provider.WorkflowServerProcessHistory()
                    .SelectAsync(connection, $"SELECT * FROM {provider.WorkflowServerProcessHistory().ObjectName} WHERE \"ProcessId\" = @processId AND \"TransitionTime\" IS NULL AND \"InitialState\" = @initialState AND \"DestinationState\" = @destinationState",
                        parameters.ToArray()).ConfigureAwait(false))
                .FirstOrDefault();

            var isnew = false;
            // No open row matched, so a new stamped row with empty AllowedToEmployeeNames is
            // built.
            if (historyItem == null)
            {
                historyItem = new WorkflowServerProcessHistoryEntity
                {
                    Id = Guid.NewGuid(),
                    AllowedToEmployeeNames = string.Empty,
                    DestinationState = nextState,
                    ProcessId = processInstance.ProcessId,
                    InitialState = currentstate
                };

                isnew = true;
            }

            // Timer name wins over the command name whenever ExecutedTimer is non-empty.
            historyItem.Command = !isTimer ? command : $"Timer: {processInstance.ExecutedTimer}";
            // Local server time, as in the other backends.
            historyItem.TransitionTime = DateTime.Now;
            historyItem.IdentityId = processInstance.IdentityId;

            // Insert for a new row, update for a matched one, both on the same connection.
            if (isnew)
                await provider.WorkflowServerProcessHistory().InsertAsync(connection, historyItem).ConfigureAwait(false);
            else
                await provider.WorkflowServerProcessHistory().UpdateAsync(connection, historyItem).ConfigureAwait(false);
        }

        /// <summary>
        /// MySQL variant of the stamp, with the same state names as the PostgreSQL one.
        /// </summary>
        private static async Task UpdateProcessHistoryAsync(WorkflowRuntime wfruntime, MySQLProvider provider,
            Workflow.Core.Model.ProcessInstance processInstance)
        {
            // Returns early when CurrentCommand is null or empty.
            if (string.IsNullOrEmpty(processInstance.CurrentCommand))
            {
                return;
            }

            // Kept identical to the writer so the string comparison in the query can match.
            var currentstate = string.IsNullOrWhiteSpace(processInstance.CurrentState)
                ? processInstance.CurrentActivityName
                : await wfruntime.GetLocalizedStateNameAsync(processInstance.ProcessId, processInstance.CurrentState).ConfigureAwait(false);
            var nextState = string.IsNullOrWhiteSpace(processInstance.ExecutedActivityState)
                ? processInstance.ExecutedActivity.Name
                : await wfruntime.GetLocalizedStateNameAsync(processInstance.ProcessId, processInstance.ExecutedActivityState).ConfigureAwait(false);
            var command = await wfruntime.GetLocalizedCommandNameAsync(processInstance.ProcessId, processInstance.CurrentCommand).ConfigureAwait(false);
            // True for any non-empty ExecutedTimer.
            var isTimer = !string.IsNullOrEmpty(processInstance.ExecutedTimer);

            await using var connection = provider.OpenConnection();
            
            var parameters = new List<MySqlParameter>();
            // The Guid value is passed with MySqlDbType.Binary as the declared type. Identifiers
            // are backtick-quoted in the query below.
            var idParam = new MySqlParameter("processId", MySqlDbType.Binary) { Value = processInstance.ProcessId };
            parameters.Add(idParam);
            parameters.Add(new MySqlParameter("initialState", currentstate));
            parameters.Add(new MySqlParameter("destinationState", nextState));

            // The table name comes from DbTableName here, where the other SQL backends use
            // ObjectName. Values are bound as @ parameters.
            var historyItem = (await provider.WorkflowServerProcessHistory()
                    .SelectAsync(connection, $"SELECT * FROM {provider.WorkflowServerProcessHistory().DbTableName} WHERE `ProcessId` = @processId AND `TransitionTime` IS NULL AND `InitialState` = @initialState AND `DestinationState` = @destinationState",
                        parameters.ToArray()).ConfigureAwait(false))
                .FirstOrDefault();

            var isnew = false;
            // When nothing matches, a new closed row is created instead of updating one.
            if (historyItem == null)
            {
                historyItem = new WorkflowServerProcessHistoryEntity
                {
                    Id = Guid.NewGuid(),
                    AllowedToEmployeeNames = string.Empty,
                    DestinationState = nextState,
                    ProcessId = processInstance.ProcessId,
                    InitialState = currentstate
                };

                isnew = true;
            }

            // For example, ExecutedTimer "Reminder" yields "Timer: Reminder"; otherwise the
            // localized command name is used.
            historyItem.Command = !isTimer ? command : $"Timer: {processInstance.ExecutedTimer}";
            historyItem.TransitionTime = DateTime.Now;
            historyItem.IdentityId = processInstance.IdentityId;

            // Chooses between insert and update from the flag set during the lookup.
            if (isnew)
                await provider.WorkflowServerProcessHistory().InsertAsync(connection, historyItem).ConfigureAwait(false);
            else
                await provider.WorkflowServerProcessHistory().UpdateAsync(connection, historyItem).ConfigureAwait(false);
        }

        /// <summary>
        /// Oracle variant of the stamp, with the same state names as the PostgreSQL one.
        /// </summary>
        private static async Task UpdateProcessHistoryAsync(WorkflowRuntime wfruntime, OracleProvider provider,
            Workflow.Core.Model.ProcessInstance processInstance)
        {
            // Returns early on a null or empty CurrentCommand, before any lookup or connection.
            if (string.IsNullOrEmpty(processInstance.CurrentCommand))
            {
                return;
            }

            // Must agree with the writer's computation for the same instance.
            var currentstate = string.IsNullOrWhiteSpace(processInstance.CurrentState)
                ? processInstance.CurrentActivityName
                : await wfruntime.GetLocalizedStateNameAsync(processInstance.ProcessId, processInstance.CurrentState).ConfigureAwait(false);
            var nextState = string.IsNullOrWhiteSpace(processInstance.ExecutedActivityState)
                ? processInstance.ExecutedActivity.Name
                : await wfruntime.GetLocalizedStateNameAsync(processInstance.ProcessId, processInstance.ExecutedActivityState).ConfigureAwait(false);
            var command = await wfruntime.GetLocalizedCommandNameAsync(processInstance.ProcessId, processInstance.CurrentCommand).ConfigureAwait(false);
            var isTimer = !string.IsNullOrEmpty(processInstance.ExecutedTimer);

            await using var connection = provider.OpenConnection();
            
            var parameters = new List<OracleParameter>();
            // The id is bound as RAW from Guid.ToByteArray. The query below uses Oracle's
            // colon-prefixed bind names and unquoted identifiers.
            var idParam = new OracleParameter("processId", OracleDbType.Raw) { Value = processInstance.ProcessId.ToByteArray() };
            parameters.Add(idParam);
            parameters.Add(new OracleParameter("initialState", currentstate));
            parameters.Add(new OracleParameter("destinationState", nextState));

            // The table name is interpolated from ObjectName; the first matching open row is used.
            var historyItem = (await provider.WorkflowServerProcessHistory()
                    .SelectAsync(connection, $"SELECT * FROM {provider.WorkflowServerProcessHistory().ObjectName} WHERE ProcessId = :processId AND TransitionTime IS NULL AND InitialState = :initialState AND DestinationState = :destinationState",
                        parameters.ToArray()).ConfigureAwait(false))
                .FirstOrDefault();

            var isnew = false;
            // No open row matched, so a new stamped row with empty AllowedToEmployeeNames is
            // built.
            if (historyItem == null)
            {
                historyItem = new WorkflowServerProcessHistoryEntity
                {
                    Id = Guid.NewGuid(),
                    AllowedToEmployeeNames = string.Empty,
                    DestinationState = nextState,
                    ProcessId = processInstance.ProcessId,
                    InitialState = currentstate
                };

                isnew = true;
            }

            // Timer-driven transitions store "Timer: " followed by the timer name.
            historyItem.Command = !isTimer ? command : $"Timer: {processInstance.ExecutedTimer}";
            historyItem.TransitionTime = DateTime.Now;
            historyItem.IdentityId = processInstance.IdentityId;

            // The flag decides between insert and update on the shared connection.
            if (isnew)
                await provider.WorkflowServerProcessHistory().InsertAsync(connection, historyItem).ConfigureAwait(false);
            else
                await provider.WorkflowServerProcessHistory().UpdateAsync(connection, historyItem).ConfigureAwait(false);
        }

        /// <summary>
        /// MongoDB version of the stamp. It finds the open document in the shared collection and
        /// either replaces it or inserts a new closed one.
        /// </summary>
        private static async Task UpdateProcessHistoryAsync(WorkflowRuntime wfruntime, MongoDBProvider provider,
            Workflow.Core.Model.ProcessInstance processInstance)
        {
            // An empty or null CurrentCommand ends the call before any collection access.
            if (string.IsNullOrEmpty(processInstance.CurrentCommand))
            {
                return;
            }

            // Built the same way as in the writer, so the equality filter below can match the
            // stored names.
            var currentstate = string.IsNullOrWhiteSpace(processInstance.CurrentState)
                ? processInstance.CurrentActivityName
                : await wfruntime.GetLocalizedStateNameAsync(processInstance.ProcessId, processInstance.CurrentState).ConfigureAwait(false);
            var nextState = string.IsNullOrWhiteSpace(processInstance.ExecutedActivityState)
                ? processInstance.ExecutedActivity.Name
                : await wfruntime.GetLocalizedStateNameAsync(processInstance.ProcessId, processInstance.ExecutedActivityState).ConfigureAwait(false);
            var command = await wfruntime.GetLocalizedCommandNameAsync(processInstance.ProcessId, processInstance.CurrentCommand).ConfigureAwait(false);
            // Any non-empty ExecutedTimer switches the stored Command to the timer form.
            var isTimer = !string.IsNullOrEmpty(processInstance.ExecutedTimer);
            
            // Same collection name as the MongoDB writer; both must change together.
            var collection = provider.Store.GetCollection<WorkflowServerProcessHistory>("WorkflowServerProcessHistory");

            // The filter requires a null TransitionTime and equal process id and state names. Only
            // the first matching document is returned.
            var historyItem = await collection.Find(x =>
                    x.ProcessId == processInstance.ProcessId && x.TransitionTime == null && x.InitialState == currentstate && x.DestinationState == nextState)
                .FirstOrDefaultAsync().ConfigureAwait(false);
            
            var isnew = false;
            // A missing open document leads to inserting a new one, with empty
            // AllowedToEmployeeNames.
            if (historyItem == null)
            {
                historyItem = new WorkflowServerProcessHistory
                {
                    Id = Guid.NewGuid(),
                    AllowedToEmployeeNames = string.Empty,
                    DestinationState = nextState,
                    ProcessId = processInstance.ProcessId,
                    InitialState = currentstate
                };

                isnew = true;
            }

            // Command, time and identity are set the same way for new and found documents.
            historyItem.Command = !isTimer ? command : $"Timer: {processInstance.ExecutedTimer}";
            historyItem.TransitionTime = DateTime.Now;
            historyItem.IdentityId = processInstance.IdentityId;
            
            // A new document is inserted; an existing one is replaced whole, matched by its Id,
            // with the fields changed above included.
            if (isnew)
                await collection.InsertOneAsync(historyItem).ConfigureAwait(false);
            else
                await collection.ReplaceOneAsync(x => x.Id == historyItem.Id, historyItem).ConfigureAwait(false);
        }
    }
}
