using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Driver;
using RenvoVio.Workflow.Core.Entities;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.MongoDB
{
    /// <summary>
    /// The runtime records of single- and multi-server setups, keyed by runtime id. Status and
    /// restorer changes are optimistic: they take effect only while the record still has the Lock
    /// the caller read, and each of them gives the record a new Lock.
    /// </summary>
    public partial class MongoDBProvider
    {
        private static FilterDefinitionBuilder<WorkflowRuntimeEntity> RuntimeFilter => Builders<WorkflowRuntimeEntity>.Filter;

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

            try
            {
                await Runtimes.InsertOneAsync(new WorkflowRuntimeEntity
                {
                    RuntimeId = runtimeId,
                    Lock = runtime.Lock,
                    Status = (short) status,
                    LastAliveSignal = runtime.LastAliveSignal
                }).ConfigureAwait(false);
            }
            catch (MongoException e) when (IsDuplicateKey(e))
            {
                // Another start with the same id won; the caller reads the record again.
                throw new ImpossibleToSetRuntimeStatusException($"The runtime record {runtimeId} already exists.", e);
            }

            return runtime;
        }

        public async Task<WorkflowRuntimeModel> GetWorkflowRuntimeModelAsync(string runtimeId)
        {
            var runtime = await Runtimes.Find(RuntimeFilter.Eq(r => r.RuntimeId, runtimeId)).FirstOrDefaultAsync().ConfigureAwait(false);
            return runtime == null ? null : ToRuntimeModel(runtime);
        }

        public async Task<List<WorkflowRuntimeModel>> GetWorkflowRuntimesAsync()
        {
            var runtimes = await Runtimes.Find(RuntimeFilter.Empty).SortBy(r => r.RuntimeId).ToListAsync().ConfigureAwait(false);
            return runtimes.Select(ToRuntimeModel).ToList();
        }

        public async Task<WorkflowRuntimeModel> UpdateWorkflowRuntimeStatusAsync(WorkflowRuntimeModel runtime, RuntimeStatus status)
        {
            if (runtime == null)
            {
                throw new ImpossibleToSetRuntimeStatusException("The runtime record does not exist.");
            }

            var updated = await UpdateLockedRuntimeAsync(runtime, Builders<WorkflowRuntimeEntity>.Update.Set(r => r.Status, (short) status)).ConfigureAwait(false);
            return updated ?? throw new ImpossibleToSetRuntimeStatusException(
                $"The status {status} was not set for the runtime {runtime.RuntimeId}: its record was changed or deleted.");
        }

        public async Task<(bool, WorkflowRuntimeModel)> UpdateWorkflowRuntimeRestorerAsync(WorkflowRuntimeModel runtime, string restorerId)
        {
            var updated = await UpdateLockedRuntimeAsync(runtime, Builders<WorkflowRuntimeEntity>.Update.Set(r => r.RestorerId, restorerId)).ConfigureAwait(false);
            return updated == null ? (false, runtime) : (true, updated);
        }

        /// <summary>
        /// Leaves the Lock as it is: a runtime that restores itself keeps signalling meanwhile.
        /// </summary>
        public async Task SendRuntimeLastAliveSignalAsync()
        {
            await Runtimes.UpdateOneAsync(RuntimeFilter.Eq(r => r.RuntimeId, CurrentRuntimeId),
                Builders<WorkflowRuntimeEntity>.Update.Set(r => r.LastAliveSignal, RuntimeNow)).ConfigureAwait(false);
        }

        public async Task<bool> MultiServerRuntimesExistAsync()
        {
            return await Runtimes.CountDocumentsAsync(LiveRuntimeFilter(), new CountOptions {Limit = 1}).ConfigureAwait(false) > 0;
        }

        public async Task<int> ActiveMultiServerRuntimesCountAsync(string currentRuntimeId)
        {
            return (int) await Runtimes.CountDocumentsAsync(LiveRuntimeFilter() & RuntimeFilter.Ne(r => r.RuntimeId, currentRuntimeId ?? string.Empty))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// The runtimes of a multi-server setup that are not dead or terminated.
        /// </summary>
        internal static FilterDefinition<WorkflowRuntimeEntity> LiveRuntimeFilter()
        {
            return RuntimeFilter.Nin(r => r.Status, new[] {(short) RuntimeStatus.Single, (short) RuntimeStatus.Dead, (short) RuntimeStatus.Terminated});
        }

        /// <summary>
        /// Applies the change and a new Lock if the record still has the Lock of the model; returns
        /// the changed record, or null when the Lock was stale or the record is gone.
        /// </summary>
        private async Task<WorkflowRuntimeModel> UpdateLockedRuntimeAsync(WorkflowRuntimeModel runtime, UpdateDefinition<WorkflowRuntimeEntity> change)
        {
            var updated = await Runtimes.FindOneAndUpdateAsync(
                RuntimeFilter.Eq(r => r.RuntimeId, runtime.RuntimeId) & RuntimeFilter.Eq(r => r.Lock, runtime.Lock),
                Builders<WorkflowRuntimeEntity>.Update.Combine(change, Builders<WorkflowRuntimeEntity>.Update.Set(r => r.Lock, Guid.NewGuid())),
                new FindOneAndUpdateOptions<WorkflowRuntimeEntity> {ReturnDocument = ReturnDocument.After}).ConfigureAwait(false);

            return updated == null ? null : ToRuntimeModel(updated);
        }

        private WorkflowRuntimeModel ToRuntimeModel(WorkflowRuntimeEntity runtime)
        {
            return new WorkflowRuntimeModel
            {
                RuntimeId = runtime.RuntimeId,
                Lock = runtime.Lock,
                Status = (RuntimeStatus) runtime.Status,
                RestorerId = runtime.RestorerId,
                LastAliveSignal = FromStore(runtime.LastAliveSignal),
                NextTimerTime = FromStore(runtime.NextTimerTime)
            };
        }
    }
}
