using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Driver;
using RenvoVio.Workflow.Core.Entities;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Runtime.Timers;

namespace RenvoVio.Workflow.MongoDB
{
    /// <summary>
    /// Process timers (unique by process and name) and the timer slots of the multi-server runtimes.
    /// </summary>
    public partial class MongoDBProvider
    {
        private static FilterDefinitionBuilder<WorkflowProcessTimerEntity> TimerFilter => Builders<WorkflowProcessTimerEntity>.Filter;

        public async Task RegisterTimerAsync(Guid processId, Guid rootProcessId, string name, DateTime nextExecutionDateTime, string tenantId, bool notOverrideIfExists)
        {
            var filter = TimerFilter.Eq(t => t.ProcessId, processId) & TimerFilter.Eq(t => t.Name, name);
            var update = RegisterTimerUpdate(rootProcessId, nextExecutionDateTime, tenantId, notOverrideIfExists);

            try
            {
                await Timers.UpdateOneAsync(filter, update, new UpdateOptions {IsUpsert = true}).ConfigureAwait(false);
            }
            catch (MongoException e) when (IsDuplicateKey(e))
            {
                // Another runtime inserted the timer meanwhile: it is kept, or now updated.
                if (!notOverrideIfExists)
                    await Timers.UpdateOneAsync(filter, update).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A new timer is active; an existing one is moved to the new time and becomes active
        /// again, unless notOverrideIfExists keeps it as it is.
        /// </summary>
        internal static UpdateDefinition<WorkflowProcessTimerEntity> RegisterTimerUpdate(Guid rootProcessId, DateTime nextExecutionDateTime, string tenantId,
            bool notOverrideIfExists)
        {
            var update = Builders<WorkflowProcessTimerEntity>.Update;
            var onInsert = update.Combine(
                update.SetOnInsert(t => t.Id, Guid.NewGuid()),
                update.SetOnInsert(t => t.RootProcessId, rootProcessId),
                update.SetOnInsert(t => t.TenantId, tenantId));

            return notOverrideIfExists
                ? update.Combine(onInsert,
                    update.SetOnInsert(t => t.NextExecutionDateTime, nextExecutionDateTime),
                    update.SetOnInsert(t => t.Ignore, false))
                : update.Combine(onInsert,
                    update.Set(t => t.NextExecutionDateTime, nextExecutionDateTime),
                    update.Set(t => t.Ignore, false));
        }

        public async Task ClearTimersAsync(Guid processId, List<string> timersIgnoreList)
        {
            await Timers.DeleteManyAsync(TimerFilter.Eq(t => t.ProcessId, processId)
                                         & TimerFilter.Nin(t => t.Name, timersIgnoreList ?? new List<string>())).ConfigureAwait(false);
        }

        public async Task DeleteTimerAsync(Guid timerId)
        {
            await Timers.DeleteOneAsync(TimerFilter.Eq(t => t.Id, timerId)).ConfigureAwait(false);
        }

        public async Task DeleteInactiveTimersByProcessIdAsync(Guid processId)
        {
            await Timers.DeleteManyAsync(TimerFilter.Eq(t => t.ProcessId, processId) & TimerFilter.Eq(t => t.Ignore, true)).ConfigureAwait(false);
        }

        public async Task<int> SetTimerIgnoreAsync(Guid timerId)
        {
            // Only an active timer is taken, so of two runtimes racing for it one gets 0.
            var result = await Timers.UpdateOneAsync(TimerFilter.Eq(t => t.Id, timerId) & TimerFilter.Eq(t => t.Ignore, false),
                Builders<WorkflowProcessTimerEntity>.Update.Set(t => t.Ignore, true)).ConfigureAwait(false);
            return (int) result.ModifiedCount;
        }

        public async Task<List<ProcessTimer>> GetTimersForProcessAsync(Guid processId)
        {
            var timers = await Timers.Find(TimerFilter.Eq(t => t.ProcessId, processId))
                .Sort(Builders<WorkflowProcessTimerEntity>.Sort.Ascending(t => t.NextExecutionDateTime).Ascending(t => t.Name))
                .ToListAsync().ConfigureAwait(false);

            return timers.Select(t => new ProcessTimer
            {
                Name = t.Name,
                NextExecutionDateTime = FromStore(t.NextExecutionDateTime)
            }).ToList();
        }

        public async Task<List<Core.Model.WorkflowTimer>> GetTopTimersToExecuteAsync(int maxCount)
        {
            if (maxCount <= 0)
                return new List<Core.Model.WorkflowTimer>();

            var timers = await Timers.Find(TimerFilter.Eq(t => t.Ignore, false) & TimerFilter.Lte(t => t.NextExecutionDateTime, RuntimeNow))
                .Sort(Builders<WorkflowProcessTimerEntity>.Sort.Ascending(t => t.NextExecutionDateTime).Ascending(t => t.Id))
                .Limit(maxCount)
                .ToListAsync().ConfigureAwait(false);

            return timers.Select(t => new Core.Model.WorkflowTimer
            {
                TimerId = t.Id,
                Name = t.Name,
                ProcessId = t.ProcessId,
                RootProcessId = t.RootProcessId,
                NextExecutionDateTime = FromStore(t.NextExecutionDateTime)
            }).ToList();
        }

        /// <summary>
        /// The runtimes take turns: the slot reserved is one interval after the latest slot any live
        /// runtime holds, and never earlier than now. MongoDB has no lock over several documents, so
        /// two runtimes that reserve at the same moment may get the same slot; the timers stay
        /// safe, as SetTimerIgnoreAsync lets only one runtime take a timer. Null when this runtime
        /// has no record.
        /// </summary>
        public async Task<DateTime?> GetNextTimerDateAsync(TimerCategory timerCategory, int timerInterval)
        {
            var field = timerCategory switch
            {
                TimerCategory.Timer => nameof(WorkflowRuntimeEntity.NextTimerTime),
                TimerCategory.ServiceTimer => nameof(WorkflowRuntimeEntity.NextServiceTimerTime),
                _ => throw new ArgumentOutOfRangeException(nameof(timerCategory), timerCategory, "Only the Timer and ServiceTimer categories have stored run times.")
            };

            var runtimeId = CurrentRuntimeId;
            var live = await Runtimes.Find(LiveRuntimeFilter() | RuntimeFilter.Eq(r => r.RuntimeId, runtimeId)).ToListAsync().ConfigureAwait(false);
            if (live.All(r => r.RuntimeId != runtimeId))
                return null;

            var now = RuntimeNow;
            var latest = live
                .Select(r => timerCategory == TimerCategory.Timer ? r.NextTimerTime : r.NextServiceTimerTime)
                .Where(t => t.HasValue)
                .Select(t => FromStore(t.Value))
                .DefaultIfEmpty(DateTime.MinValue)
                .Max();

            var next = latest == DateTime.MinValue ? now : latest.AddMilliseconds(timerInterval);
            if (next < now)
            {
                next = now;
            }

            // The time returned is the one stored: BSON dates keep milliseconds.
            next = new DateTime(next.Ticks - next.Ticks % TimeSpan.TicksPerMillisecond, next.Kind);

            await Runtimes.UpdateOneAsync(RuntimeFilter.Eq(r => r.RuntimeId, runtimeId),
                Builders<WorkflowRuntimeEntity>.Update.Set(field, next)).ConfigureAwait(false);

            return next;
        }
    }
}
