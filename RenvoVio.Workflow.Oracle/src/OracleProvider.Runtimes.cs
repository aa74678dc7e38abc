using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Oracle.ManagedDataAccess.Client;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Oracle
{
    /// <summary>
    /// The runtime records of single- and multi-server setups. Status and restorer changes are
    /// optimistic: they take effect only while the record still has the Lock the caller read, and
    /// each of them gives the record a new Lock.
    /// </summary>
    public partial class OracleProvider
    {
        private const string RuntimeTable = "WorkflowRuntime";

        private const string RuntimeColumns = "RuntimeId, LOCKFLAG, Status, RestorerId, LastAliveSignal, NextTimerTime";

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
                await ExecuteNonQueryAsync(connection,
                    $"INSERT INTO {ObjectNameOf(RuntimeTable)} (RuntimeId, LOCKFLAG, Status, LastAliveSignal) VALUES (:runtimeId, :lock, :status, :lastAliveSignal)",
                    Parameter("runtimeId", runtimeId),
                    Parameter("lock", runtime.Lock),
                    Parameter("status", (byte)status),
                    Parameter("lastAliveSignal", runtime.LastAliveSignal)).ConfigureAwait(false);
            }
            catch (OracleException e) when (IsDuplicateKey(e))
            {
                // Another start with the same id won; the caller reads the record again.
                throw new ImpossibleToSetRuntimeStatusException($"The runtime record {runtimeId} already exists.", e);
            }

            return runtime;
        }

        public async Task<WorkflowRuntimeModel> GetWorkflowRuntimeModelAsync(string runtimeId)
        {
            var runtimes = await SelectRuntimesAsync("WHERE RuntimeId = :runtimeId", Parameter("runtimeId", runtimeId)).ConfigureAwait(false);
            return runtimes.Count > 0 ? runtimes[0] : null;
        }

        public Task<List<WorkflowRuntimeModel>> GetWorkflowRuntimesAsync()
        {
            return SelectRuntimesAsync("ORDER BY RuntimeId");
        }

        public async Task<WorkflowRuntimeModel> UpdateWorkflowRuntimeStatusAsync(WorkflowRuntimeModel runtime, RuntimeStatus status)
        {
            if (runtime == null)
            {
                throw new ImpossibleToSetRuntimeStatusException("The runtime record does not exist.");
            }

            var updated = await UpdateLockedRuntimeAsync(runtime, "Status = :value", Parameter("value", (byte)status)).ConfigureAwait(false);

            return updated ?? throw new ImpossibleToSetRuntimeStatusException(
                $"The status {status} was not set for the runtime {runtime.RuntimeId}: its record was changed or deleted.");
        }

        public async Task<(bool, WorkflowRuntimeModel)> UpdateWorkflowRuntimeRestorerAsync(WorkflowRuntimeModel runtime, string restorerId)
        {
            var updated = await UpdateLockedRuntimeAsync(runtime, "RestorerId = :value", Parameter("value", restorerId)).ConfigureAwait(false);
            return updated == null ? (false, runtime) : (true, updated);
        }

        /// <summary>
        /// Leaves the Lock as it is: a runtime that restores itself keeps signalling meanwhile.
        /// </summary>
        public async Task SendRuntimeLastAliveSignalAsync()
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            await ExecuteNonQueryAsync(connection,
                $"UPDATE {ObjectNameOf(RuntimeTable)} SET LastAliveSignal = :now WHERE RuntimeId = :runtimeId",
                Parameter("now", RuntimeNow),
                Parameter("runtimeId", CurrentRuntimeId)).ConfigureAwait(false);
        }

        public async Task<bool> MultiServerRuntimesExistAsync()
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            var count = await ExecuteCountAsync(connection,
                $"SELECT COUNT(*) FROM {ObjectNameOf(RuntimeTable)} WHERE Status NOT IN (:single, :dead, :terminated)",
                Parameter("single", (byte)RuntimeStatus.Single),
                Parameter("dead", (byte)RuntimeStatus.Dead),
                Parameter("terminated", (byte)RuntimeStatus.Terminated)).ConfigureAwait(false);

            return count > 0;
        }

        public async Task<int> ActiveMultiServerRuntimesCountAsync(string currentRuntimeId)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            var count = await ExecuteCountAsync(connection,
                $"SELECT COUNT(*) FROM {ObjectNameOf(RuntimeTable)} WHERE (:runtimeId IS NULL OR RuntimeId <> :runtimeId) AND Status NOT IN (:single, :dead, :terminated)",
                // Oracle takes an empty string for NULL, which no id is unequal to: no current id excludes none.
                Parameter("runtimeId", currentRuntimeId),
                Parameter("single", (byte)RuntimeStatus.Single),
                Parameter("dead", (byte)RuntimeStatus.Dead),
                Parameter("terminated", (byte)RuntimeStatus.Terminated)).ConfigureAwait(false);

            return (int)count;
        }

        /// <summary>
        /// Applies the change and a new Lock if the record still has the Lock of the model; returns
        /// the changed record, or null when the Lock was stale or the record is gone. The record is
        /// read back by its new Lock, which only this change knows.
        /// </summary>
        private async Task<WorkflowRuntimeModel> UpdateLockedRuntimeAsync(WorkflowRuntimeModel runtime, string assignment, OracleParameter value)
        {
            var newLock = Guid.NewGuid();
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            var updated = await ExecuteNonQueryAsync(connection,
                $"UPDATE {ObjectNameOf(RuntimeTable)} SET {assignment}, LOCKFLAG = :newLock WHERE RuntimeId = :runtimeId AND LOCKFLAG = :oldLock",
                value,
                Parameter("newLock", newLock),
                Parameter("runtimeId", runtime.RuntimeId),
                Parameter("oldLock", runtime.Lock)).ConfigureAwait(false);
            if (updated == 0)
                return null;

            var runtimes = await SelectRuntimesAsync("WHERE RuntimeId = :runtimeId AND LOCKFLAG = :newLock",
                Parameter("runtimeId", runtime.RuntimeId), Parameter("newLock", newLock)).ConfigureAwait(false);
            return runtimes.Count > 0 ? runtimes[0] : null;
        }

        private async Task<List<WorkflowRuntimeModel>> SelectRuntimesAsync(string clause, params OracleParameter[] parameters)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            await using var command = CreateCommand(connection, $"SELECT {RuntimeColumns} FROM {ObjectNameOf(RuntimeTable)} {clause}", parameters);

            var runtimes = new List<WorkflowRuntimeModel>();
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                runtimes.Add(ReadRuntime(reader));
            }

            return runtimes;
        }

        /// <summary>
        /// A primary key or unique index violation (ORA-00001).
        /// </summary>
        private static bool IsDuplicateKey(OracleException exception)
        {
            return exception.Number == 1;
        }

        private static WorkflowRuntimeModel ReadRuntime(OracleDataReader reader)
        {
            return new WorkflowRuntimeModel
            {
                RuntimeId = reader.GetString(0),
                Lock = ReadGuid(reader, 1),
                Status = (RuntimeStatus)reader.GetByte(2),
                RestorerId = reader.IsDBNull(3) ? null : reader.GetString(3),
                LastAliveSignal = reader.IsDBNull(4) ? null : reader.GetDateTime(4),
                NextTimerTime = reader.IsDBNull(5) ? null : reader.GetDateTime(5)
            };
        }
    }
}
