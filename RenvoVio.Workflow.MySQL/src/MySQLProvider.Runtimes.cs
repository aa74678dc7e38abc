/*
 * Keeps the runtime records of the `workflowruntime` table over MySqlConnector, and each public
 * method opens its own connection. A new record gets a fresh Lock and an alive signal, and a
 * duplicate id becomes ImpossibleToSetRuntimeStatusException. Reads go through SelectRuntimesAsync
 * and ReadRuntime, which map the six columns of RuntimeColumns by position. Status and restorer
 * changes share UpdateLockedRuntimeAsync, which updates and rereads the record in one transaction.
 * When that update does not apply, the status change throws and the restorer change returns false
 * with the unchanged model.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MySqlConnector;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.MySQL
{
    /// <summary>
    /// The runtime records of single- and multi-server setups. Status and restorer changes are
    /// optimistic: they take effect only while the record still has the Lock the caller read, and
    /// each of them gives the record a new Lock.
    /// </summary>
    public partial class MySQLProvider
    {
        private const string RuntimeTable = "workflowruntime";

        /// <summary>
        /// ReadRuntime reads these columns by ordinal 0 to 5, so a change to this order must be
        /// made there too.
        /// </summary>
        private const string RuntimeColumns = "`RuntimeId`, `Lock`, `Status`, `RestorerId`, `LastAliveSignal`, `NextTimerTime`";

        public async Task<WorkflowRuntimeModel> CreateWorkflowRuntimeAsync(string runtimeId, RuntimeStatus status)
        {
            // The record starts with an alive signal, so peers do not take a new runtime for a dead one.
            var runtime = new WorkflowRuntimeModel
            {
                RuntimeId = runtimeId,
                Lock = Guid.NewGuid(),
                Status = status,
                LastAliveSignal = RuntimeNow
            };

            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            try
            {
                // RestorerId and NextTimerTime are not written here, and the returned model is
                // built in memory rather than read back.
                await ExecuteNonQueryAsync(connection,
                    $"INSERT INTO {ObjectNameOf(RuntimeTable)} (`RuntimeId`, `Lock`, `Status`, `LastAliveSignal`) VALUES (@runtimeId, @lock, @status, @lastAliveSignal)",
                    Parameter("runtimeId", runtimeId),
                    Parameter("lock", runtime.Lock),
                    Parameter("status", (short)status),
                    Parameter("lastAliveSignal", runtime.LastAliveSignal)).ConfigureAwait(false);
            }
            catch (MySqlException e) when (e.ErrorCode == MySqlErrorCode.DuplicateKeyEntry)
            {
                // Another start with the same id won; the caller reads the record again.
                throw new ImpossibleToSetRuntimeStatusException($"The runtime record {runtimeId} already exists.", e);
            }

            // The caller needs this model's Lock for its first status or restorer change.
            return runtime;
        }

        public async Task<WorkflowRuntimeModel> GetWorkflowRuntimeModelAsync(string runtimeId)
        {
            var runtimes = await SelectRuntimesAsync("WHERE `RuntimeId` = @runtimeId", Parameter("runtimeId", runtimeId)).ConfigureAwait(false);
            // The id is the record's identity, so the first row is taken, and null is returned
            // when there is none.
            return runtimes.Count > 0 ? runtimes[0] : null;
        }

        public Task<List<WorkflowRuntimeModel>> GetWorkflowRuntimesAsync()
        {
            // The ordering gives a stable listing, and the list is empty when no runtime is
            // recorded.
            return SelectRuntimesAsync("ORDER BY `RuntimeId`");
        }

        public async Task<WorkflowRuntimeModel> UpdateWorkflowRuntimeStatusAsync(WorkflowRuntimeModel runtime, RuntimeStatus status)
        {
            // A null model, which GetWorkflowRuntimeModelAsync returns for a missing record, gets
            // the same exception as an update that did not apply.
            if (runtime == null)
            {
                throw new ImpossibleToSetRuntimeStatusException("The runtime record does not exist.");
            }

            // The status is stored as a short, matching the GetInt16 in ReadRuntime.
            var updated = await UpdateLockedRuntimeAsync(runtime, "`Status` = @value", Parameter("value", (short)status)).ConfigureAwait(false);

            return updated ?? throw new ImpossibleToSetRuntimeStatusException(
                $"The status {status} was not set for the runtime {runtime.RuntimeId}: its record was changed or deleted.");
        }

        public async Task<(bool, WorkflowRuntimeModel)> UpdateWorkflowRuntimeRestorerAsync(WorkflowRuntimeModel runtime, string restorerId)
        {
            // Unlike the status change, this method does not check for a null model, so the caller
            // must pass one.
            var updated = await UpdateLockedRuntimeAsync(runtime, "`RestorerId` = @value", Parameter("value", restorerId)).ConfigureAwait(false);
            // On failure the caller keeps its own model with the old Lock and has to read the
            // record again before retrying.
            return updated == null ? (false, runtime) : (true, updated);
        }

        /// <summary>
        /// Leaves the Lock as it is: a runtime that restores itself keeps signalling meanwhile.
        /// </summary>
        public async Task SendRuntimeLastAliveSignalAsync()
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            // Only the CurrentRuntimeId record is touched, and a missing record just makes the
            // update change zero rows.
            await ExecuteNonQueryAsync(connection,
                $"UPDATE {ObjectNameOf(RuntimeTable)} SET `LastAliveSignal` = @now WHERE `RuntimeId` = @runtimeId",
                Parameter("now", RuntimeNow),
                Parameter("runtimeId", CurrentRuntimeId)).ConfigureAwait(false);
        }

        public async Task<bool> MultiServerRuntimesExistAsync()
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            // Only runtimes in a status other than Single, Dead and Terminated count. For example,
            // records in Single and Dead give 0, so the result is false.
            var count = await ExecuteCountAsync(connection,
                $"SELECT COUNT(*) FROM {ObjectNameOf(RuntimeTable)} WHERE `Status` NOT IN (@single, @dead, @terminated)",
                Parameter("single", (short)RuntimeStatus.Single),
                Parameter("dead", (short)RuntimeStatus.Dead),
                Parameter("terminated", (short)RuntimeStatus.Terminated)).ConfigureAwait(false);

            return count > 0;
        }

        public async Task<int> ActiveMultiServerRuntimesCountAsync(string currentRuntimeId)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            // The caller's own record is left out. A null id becomes the empty string, because
            // `<>` against NULL would match no row at all.
            var count = await ExecuteCountAsync(connection,
                $"SELECT COUNT(*) FROM {ObjectNameOf(RuntimeTable)} WHERE `RuntimeId` <> @runtimeId AND `Status` NOT IN (@single, @dead, @terminated)",
                Parameter("runtimeId", currentRuntimeId ?? string.Empty),
                Parameter("single", (short)RuntimeStatus.Single),
                Parameter("dead", (short)RuntimeStatus.Dead),
                Parameter("terminated", (short)RuntimeStatus.Terminated)).ConfigureAwait(false);

            // COUNT(*) comes back as a 64-bit value and is narrowed to int.
            return (int)count;
        }

        /// <summary>
        /// Applies the change and a new Lock if the record still has the Lock of the model; returns
        /// the changed record, or null when the Lock was stale or the record is gone.
        /// </summary>
        private async Task<WorkflowRuntimeModel> UpdateLockedRuntimeAsync(WorkflowRuntimeModel runtime, string assignment, MySqlParameter value)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            // The change and the reread run in one transaction, so the record read back is the one
            // this update wrote.
            await using var transaction = await connection.BeginTransactionAsync().ConfigureAwait(false);

            // MySQL has no UPDATE ... RETURNING: the changed record is read in the same transaction.
            await using (var update = CreateCommand(connection,
                             $"UPDATE {ObjectNameOf(RuntimeTable)} SET {assignment}, `Lock` = @newLock WHERE `RuntimeId` = @runtimeId AND `Lock` = @oldLock",
                             value,
                             Parameter("newLock", Guid.NewGuid()),
                             Parameter("runtimeId", runtime.RuntimeId),
                             Parameter("oldLock", runtime.Lock)))
            {
                // MySqlConnector requires the command to be enlisted in the connection's active
                // transaction, otherwise it refuses to execute.
                update.Transaction = transaction;
                // Zero affected rows means no record has this id with the Lock the caller read.
                if (await update.ExecuteNonQueryAsync().ConfigureAwait(false) == 0)
                {
                    // Nothing was written, and the transaction is ended before null is returned.
                    await transaction.RollbackAsync().ConfigureAwait(false);
                    return null;
                }
            }

            WorkflowRuntimeModel updated;
            await using (var select = CreateCommand(connection,
                             $"SELECT {RuntimeColumns} FROM {ObjectNameOf(RuntimeTable)} WHERE `RuntimeId` = @runtimeId",
                             Parameter("runtimeId", runtime.RuntimeId)))
            {
                select.Transaction = transaction;
                await using var reader = await select.ExecuteReaderAsync().ConfigureAwait(false);
                // The record read back carries the new Lock, so it is returned in place of the
                // caller's stale model.
                updated = await reader.ReadAsync().ConfigureAwait(false) ? ReadRuntime(reader) : null;
            }

            // The reader's block has closed before the commit, because the connection cannot run a
            // further command while a reader is open.
            await transaction.CommitAsync().ConfigureAwait(false);
            return updated;
        }

        private async Task<List<WorkflowRuntimeModel>> SelectRuntimesAsync(string clause, params MySqlParameter[] parameters)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            // The clause is appended right after FROM, so callers pass a WHERE or ORDER BY clause
            // together with its parameters.
            await using var command = CreateCommand(connection, $"SELECT {RuntimeColumns} FROM {ObjectNameOf(RuntimeTable)} {clause}", parameters);

            var runtimes = new List<WorkflowRuntimeModel>();
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                runtimes.Add(ReadRuntime(reader));
            }

            return runtimes;
        }

        private static WorkflowRuntimeModel ReadRuntime(MySqlDataReader reader)
        {
            // The ordinals follow RuntimeColumns. The nullable RestorerId, LastAliveSignal and
            // NextTimerTime columns map DBNull to null.
            return new WorkflowRuntimeModel
            {
                RuntimeId = reader.GetString(0),
                Lock = reader.GetGuid(1),
                Status = (RuntimeStatus)reader.GetInt16(2),
                RestorerId = reader.IsDBNull(3) ? null : reader.GetString(3),
                LastAliveSignal = reader.IsDBNull(4) ? null : reader.GetDateTime(4),
                NextTimerTime = reader.IsDBNull(5) ? null : reader.GetDateTime(5)
            };
        }
    }
}
