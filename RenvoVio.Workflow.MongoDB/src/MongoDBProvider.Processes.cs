using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Driver;
using RenvoVio.Workflow.Core.Entities;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.MongoDB
{
    /// <summary>
    /// Process instances: their documents, system and persisted parameters, statuses, transition
    /// history, trees and deletion. A change of one process touches one document, which MongoDB
    /// writes atomically, so no transaction is needed.
    /// </summary>
    public partial class MongoDBProvider
    {
        private static FilterDefinitionBuilder<WorkflowProcessInstance> ProcessFilter => Builders<WorkflowProcessInstance>.Filter;

        private static UpdateDefinitionBuilder<WorkflowProcessInstance> ProcessUpdate => Builders<WorkflowProcessInstance>.Update;

        private static ProjectionDefinitionBuilder<WorkflowProcessInstance> ProcessProjection => Builders<WorkflowProcessInstance>.Projection;

        /// <summary>
        /// The fields of the projection of the process document, the others left at their
        /// defaults; null when the process has no document. A document another part wrote may lack
        /// a field, which a projection to the field's value could not read.
        /// </summary>
        private Task<WorkflowProcessInstance> FindProcessAsync(Guid processId, ProjectionDefinition<WorkflowProcessInstance> projection)
        {
            return Processes.Find(ProcessFilter.Eq(p => p.Id, processId)).Project<WorkflowProcessInstance>(projection).FirstOrDefaultAsync();
        }

        #region Process record

        public async Task InitializeProcessAsync(ProcessInstance processInstance)
        {
            if (processInstance == null)
                throw new ArgumentNullException(nameof(processInstance));

            // A new process stands in the initial activity until its first transition is written;
            // a process that settles without executing anything is never written again.
            var initialActivity = processInstance.ProcessScheme?.InitialActivity;

            var document = new WorkflowProcessInstance
            {
                Id = processInstance.ProcessId,
                StateName = string.IsNullOrEmpty(processInstance.CurrentState) ? initialActivity?.State : processInstance.CurrentState,
                ActivityName = string.IsNullOrEmpty(processInstance.CurrentActivityName) ? initialActivity?.Name : processInstance.CurrentActivityName,
                SchemeId = processInstance.SchemeId,
                ParentProcessId = processInstance.ParentProcessId,
                RootProcessId = processInstance.RootProcessId,
                StartingTransition = processInstance.ProcessScheme?.StartingTransition,
                SubprocessName = processInstance.SubprocessName,
                CreationDate = processInstance.CreationDate,
                CalendarName = processInstance.CalendarName,
                TenantId = processInstance.TenantId
            };

            try
            {
                await Processes.InsertOneAsync(document).ConfigureAwait(false);
            }
            catch (MongoException e) when (IsDuplicateKey(e))
            {
                throw new ProcessAlredyExistsException();
            }
        }

        public async Task<bool> IsProcessExistsAsync(Guid processId)
        {
            return await Processes.CountDocumentsAsync(ProcessFilter.Eq(p => p.Id, processId), new CountOptions { Limit = 1 }).ConfigureAwait(false) > 0;
        }

        public async Task BindProcessToNewSchemeAsync(ProcessInstance processInstance)
        {
            if (processInstance == null)
                throw new ArgumentNullException(nameof(processInstance));

            var result = await Processes.UpdateOneAsync(ProcessFilter.Eq(p => p.Id, processInstance.ProcessId),
                ProcessUpdate.Set(p => p.SchemeId, processInstance.SchemeId)).ConfigureAwait(false);

            if (result.MatchedCount == 0)
                throw new ProcessNotFoundException();
        }

        public async Task<List<IProcessInstanceTreeItem>> GetProcessInstanceTreeAsync(Guid rootProcessId)
        {
            var processes = await Processes
                .Find(ProcessFilter.Or(ProcessFilter.Eq(p => p.RootProcessId, rootProcessId), ProcessFilter.Eq(p => p.Id, rootProcessId)))
                .Project<WorkflowProcessInstance>(ProcessProjection.Include(p => p.ParentProcessId).Include(p => p.RootProcessId)
                    .Include(p => p.SubprocessName).Include(p => p.StartingTransition))
                .ToListAsync().ConfigureAwait(false);

            return processes.Select(p => (IProcessInstanceTreeItem) new ProcessInstanceTreeItem
            {
                Id = p.Id,
                ParentProcessId = p.ParentProcessId,
                RootProcessId = p.RootProcessId,
                SubprocessName = p.SubprocessName,
                StartingTransition = p.StartingTransition
            }).ToList();
        }

        public Task DeleteProcessAsync(Guid processId)
        {
            return DeleteProcessAsync(new[] {processId});
        }

        /// <summary>
        /// The documents that hang on a process first, its own document (with its status and
        /// parameters) last, so that a delete cut short can be repeated.
        /// </summary>
        public async Task DeleteProcessAsync(Guid[] processIds)
        {
            if (processIds == null)
                throw new ArgumentNullException(nameof(processIds));

            var ids = processIds.Distinct().ToArray();
            if (ids.Length == 0)
                return;

            await TransitionHistory.DeleteManyAsync(Builders<WorkflowProcessTransitionHistoryEntity>.Filter.In(h => h.ProcessId, ids)).ConfigureAwait(false);
            await Timers.DeleteManyAsync(Builders<WorkflowProcessTimerEntity>.Filter.In(t => t.ProcessId, ids)).ConfigureAwait(false);
            await Inbox.DeleteManyAsync(Builders<InboxEntity>.Filter.In(i => i.ProcessId, ids)).ConfigureAwait(false);
            await Processes.DeleteManyAsync(ProcessFilter.In(p => p.Id, ids)).ConfigureAwait(false);
        }

        #endregion

        #region Parameters

        public async Task FillProcessParametersAsync(ProcessInstance processInstance)
        {
            await FillSystemProcessParametersAsync(processInstance).ConfigureAwait(false);
            await FillPersistedProcessParametersAsync(processInstance).ConfigureAwait(false);
        }

        /// <summary>
        /// Also sets the ids, the subprocess name, the calendar and the dates of the instance from
        /// the document; throws ProcessNotFoundException when the process has none.
        /// </summary>
        public async Task FillSystemProcessParametersAsync(ProcessInstance processInstance)
        {
            if (processInstance == null)
                throw new ArgumentNullException(nameof(processInstance));

            var process = await FindProcessAsync(processInstance.ProcessId, ProcessProjection.Exclude(p => p.Persistence)).ConfigureAwait(false)
                          ?? throw new ProcessNotFoundException();

            processInstance.AddParameters(new List<ParameterDefinitionWithValue>
            {
                ParameterDefinition.Create(DefaultDefinitions.ParameterCurrentState, process.StateName),
                ParameterDefinition.Create(DefaultDefinitions.ParameterCurrentActivity, process.ActivityName),
                ParameterDefinition.Create(DefaultDefinitions.ParameterPreviousState, process.PreviousState),
                ParameterDefinition.Create(DefaultDefinitions.ParameterPreviousStateForDirect, process.PreviousStateForDirect),
                ParameterDefinition.Create(DefaultDefinitions.ParameterPreviousStateForReverse, process.PreviousStateForReverse),
                ParameterDefinition.Create(DefaultDefinitions.ParameterPreviousActivity, process.PreviousActivity),
                ParameterDefinition.Create(DefaultDefinitions.ParameterPreviousActivityForDirect, process.PreviousActivityForDirect),
                ParameterDefinition.Create(DefaultDefinitions.ParameterPreviousActivityForReverse, process.PreviousActivityForReverse)
            });

            processInstance.ParentProcessId = process.ParentProcessId;
            processInstance.RootProcessId = process.RootProcessId;
            processInstance.SubprocessName = process.SubprocessName;
            processInstance.CreationDate = FromStore(process.CreationDate);
            processInstance.LastTransitionDate = FromStore(process.LastTransitionDate);
            processInstance.CalendarName = process.CalendarName;
        }

        public Task FillPersistedProcessParametersAsync(ProcessInstance processInstance)
        {
            return FillPersistedParametersAsync(processInstance, null);
        }

        public Task FillPersistedProcessParameterAsync(ProcessInstance processInstance, string parameterName)
        {
            if (string.IsNullOrEmpty(parameterName))
                throw new ArgumentException("Can't be null or empty", nameof(parameterName));

            return FillPersistedParametersAsync(processInstance, parameterName);
        }

        public Task SavePersistenceParametersAsync(ProcessInstance processInstance)
        {
            return SavePersistenceParametersBatchAsync(PersistenceParametersBatch.CreateFromProcessInstance(processInstance));
        }

        public Task SavePersistenceParameterAsync(ProcessInstance processInstance, string parameterName)
        {
            return SavePersistenceParametersBatchAsync(PersistenceParametersBatch.CreateForSingleParameter(processInstance, parameterName));
        }

        /// <summary>
        /// Reads the stored parameters of the process, all of them or the one named, into the
        /// instance. A parameter the scheme declares is read as its declared type; any other is
        /// kept as its JSON text (an implicit parameter).
        /// </summary>
        private async Task FillPersistedParametersAsync(ProcessInstance processInstance, string parameterName)
        {
            if (processInstance == null)
                throw new ArgumentNullException(nameof(processInstance));

            var process = await FindProcessAsync(processInstance.ProcessId, ProcessProjection.Include(p => p.Persistence)).ConfigureAwait(false);

            var loaded = (process?.Persistence ?? new List<WorkflowProcessInstancePersistence>())
                .Where(p => (parameterName == null || p.ParameterName == parameterName) && !DefaultDefinitions.IsSystemParameter(p.ParameterName))
                .Select(p => CreatePersistedParameter(processInstance, p.ParameterName, p.Value))
                .ToList();

            if (loaded.Count > 0)
            {
                processInstance.AddParameters(loaded);
            }
        }

        private static ParameterDefinitionWithValue CreatePersistedParameter(ProcessInstance processInstance, string name, string serializedValue)
        {
            var declared = processInstance.ProcessScheme?.Parameters?.FirstOrDefault(p => p.Name.Equals(name, StringComparison.Ordinal));

            if (declared == null || declared.Type == null || declared.Type == typeof(UnknownParameterType))
            {
                var implicitDefinition = ParameterDefinition.Create(name, typeof(UnknownParameterType), ParameterPurpose.Persistence);
                return ParameterDefinition.CreateFromPersistence(implicitDefinition, serializedValue);
            }

            // Stored values stay persisted even when the scheme now declares the name otherwise.
            var definition = ParameterDefinition.Create(name, declared.Type, ParameterPurpose.Persistence, declared.InitialValue);
            return ParameterDefinition.CreateFromPersistence(definition, ParametersSerializer.Deserialize(serializedValue, declared.Type));
        }

        /// <summary>
        /// Writes the batch in one ordered bulk write on the process document and then marks its
        /// parameters as saved.
        /// </summary>
        private async Task SavePersistenceParametersBatchAsync(PersistenceParametersBatch batch)
        {
            if (batch.IsEmpty)
                return;

            await Processes.BulkWriteAsync(PersistenceParameterWrites(batch.ProcessId, batch.Parameters), new BulkWriteOptions {IsOrdered = true}).ConfigureAwait(false);

            batch.CommitFlags();
        }

        /// <summary>
        /// A deleted parameter is pulled from the array. A saved one is set where the array has its
        /// name and pushed where it has not: the two writes exclude each other, so the name is
        /// stored once whether it was there before or not.
        /// </summary>
        internal static List<WriteModel<WorkflowProcessInstance>> PersistenceParameterWrites(Guid processId, IEnumerable<SerializedParameter> parameters)
        {
            var writes = new List<WriteModel<WorkflowProcessInstance>>();
            var process = ProcessFilter.Eq(p => p.Id, processId);

            foreach (var parameter in parameters)
            {
                var name = parameter.Name;

                if (parameter.Operation == SerializedParameter.PersistenceOperation.Delete)
                {
                    writes.Add(new UpdateOneModel<WorkflowProcessInstance>(process,
                        ProcessUpdate.PullFilter(p => p.Persistence, Builders<WorkflowProcessInstancePersistence>.Filter.Eq(v => v.ParameterName, name))));
                    continue;
                }

                writes.Add(new UpdateOneModel<WorkflowProcessInstance>(
                    ProcessFilter.And(process, ProcessFilter.ElemMatch(p => p.Persistence, v => v.ParameterName == name)),
                    ProcessUpdate.Set("Persistence.$.Value", parameter.SerializedValue)));

                writes.Add(new UpdateOneModel<WorkflowProcessInstance>(
                    ProcessFilter.And(process, ProcessFilter.Not(ProcessFilter.ElemMatch(p => p.Persistence, v => v.ParameterName == name))),
                    ProcessUpdate.Push(p => p.Persistence, new WorkflowProcessInstancePersistence {ParameterName = name, Value = parameter.SerializedValue})));
            }

            return writes;
        }

        #endregion

        #region State and history

        /// <summary>
        /// The document gets the values the executor puts into the system parameters after the
        /// transition (a state only from activities that have one), unless the target activity
        /// disables persisting the state; the history record is written unless the target disables
        /// it or the options turn the history off.
        /// </summary>
        public async Task UpdatePersistenceStateAsync(ProcessInstance processInstance, TransitionDefinition transition)
        {
            if (processInstance == null)
                throw new ArgumentNullException(nameof(processInstance));
            if (transition == null)
                throw new ArgumentNullException(nameof(transition));

            var to = transition.To;
            var writeHistory = WriteToHistory && !to.DisablePersistTransitionHistory;

            var history = writeHistory
                ? await CreateHistoryRecordAsync(processInstance, transition.From, to, transition.Classifier, GetHistoryTriggerName(processInstance, transition)).ConfigureAwait(false)
                : null;

            if (!to.DisablePersistState)
            {
                await Processes.UpdateOneAsync(ProcessFilter.Eq(p => p.Id, processInstance.ProcessId),
                    PersistenceStateUpdate(transition, processInstance.LastTransitionDate ?? RuntimeNow)).ConfigureAwait(false);
            }

            if (history != null)
            {
                await TransitionHistory.InsertOneAsync(history).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The fields a transition changes; the previous state fields only when the source activity
        /// has a state, the direct or reverse ones by the classifier of the transition.
        /// </summary>
        internal static UpdateDefinition<WorkflowProcessInstance> PersistenceStateUpdate(TransitionDefinition transition, DateTime lastTransitionDate)
        {
            var from = transition.From;
            var to = transition.To;

            var updates = new List<UpdateDefinition<WorkflowProcessInstance>>
            {
                ProcessUpdate.Set(p => p.ActivityName, to.Name),
                ProcessUpdate.Set(p => p.PreviousActivity, from.Name),
                ProcessUpdate.Set(p => p.LastTransitionDate, lastTransitionDate)
            };

            if (!string.IsNullOrEmpty(to.State))
                updates.Add(ProcessUpdate.Set(p => p.StateName, to.State));

            var fromHasState = !string.IsNullOrEmpty(from.State);
            if (fromHasState)
                updates.Add(ProcessUpdate.Set(p => p.PreviousState, from.State));

            if (transition.Classifier == TransitionClassifier.Direct)
            {
                updates.Add(ProcessUpdate.Set(p => p.PreviousActivityForDirect, from.Name));
                if (fromHasState)
                    updates.Add(ProcessUpdate.Set(p => p.PreviousStateForDirect, from.State));
            }
            else if (transition.Classifier == TransitionClassifier.Reverse)
            {
                updates.Add(ProcessUpdate.Set(p => p.PreviousActivityForReverse, from.Name));
                if (fromHasState)
                    updates.Add(ProcessUpdate.Set(p => p.PreviousStateForReverse, from.State));
            }

            return ProcessUpdate.Combine(updates);
        }

        public async Task WriteInitialRecordToHistoryAsync(ProcessInstance processInstance)
        {
            if (processInstance == null)
                throw new ArgumentNullException(nameof(processInstance));

            var initialActivity = processInstance.ProcessScheme.InitialActivity
                                  ?? processInstance.ProcessScheme.FindActivity(processInstance.CurrentActivityName);

            if (!WriteToHistory || initialActivity.DisablePersistTransitionHistory)
                return;

            var history = await CreateHistoryRecordAsync(processInstance, initialActivity, initialActivity, TransitionClassifier.NotSpecified, null)
                .ConfigureAwait(false);

            await TransitionHistory.InsertOneAsync(history).ConfigureAwait(false);
        }

        public async Task<int> GetProcessHistoryCountAsync(Guid processId)
        {
            return (int) await TransitionHistory.CountDocumentsAsync(h => h.ProcessId == processId).ConfigureAwait(false);
        }

        public async Task<List<ProcessHistoryItem>> GetProcessHistoryAsync(Guid processId, Paging paging = null)
        {
            if (IsEmptyPage(paging))
                return new List<ProcessHistoryItem>();

            var records = await Page(TransitionHistory.Find(h => h.ProcessId == processId)
                    .Sort(Builders<WorkflowProcessTransitionHistoryEntity>.Sort.Ascending(h => h.TransitionTime).Ascending(h => h.Id)), paging)
                .ToListAsync().ConfigureAwait(false);

            return records.Select(h => new ProcessHistoryItem
            {
                ProcessId = h.ProcessId,
                ActorIdentityId = h.ActorIdentityId,
                ActorName = h.ActorName,
                ExecutorIdentityId = h.ExecutorIdentityId,
                ExecutorName = h.ExecutorName,
                FromActivityName = h.FromActivityName,
                FromStateName = h.FromStateName,
                ToActivityName = h.ToActivityName,
                ToStateName = h.ToStateName,
                TransitionClassifier = Enum.TryParse<TransitionClassifier>(h.TransitionClassifier, out var classifier) ? classifier : TransitionClassifier.NotSpecified,
                TriggerName = h.TriggerName,
                StartTransitionTime = FromStore(h.StartTransitionTime),
                TransitionTime = FromStore(h.TransitionTime),
                TransitionDuration = h.TransitionDuration,
                IsFinalised = h.IsFinalised
            }).ToList();
        }

        /// <summary>
        /// The command or timer of the transition; a transition the executor made up to set an
        /// activity directly (it has no name) is recorded under the current command, e.g. SetState.
        /// </summary>
        private static string GetHistoryTriggerName(ProcessInstance processInstance, TransitionDefinition transition)
        {
            var nameRef = transition.Trigger?.NameRef;
            if (!string.IsNullOrEmpty(nameRef))
                return nameRef;

            return string.IsNullOrEmpty(transition.Name) && !string.IsNullOrEmpty(processInstance.CurrentCommand)
                ? processInstance.CurrentCommand
                : null;
        }

        /// <summary>
        /// The history record of a step from one activity to another. A state-less activity
        /// keeps the current state; the actor is the impersonated identity, or the executor when
        /// there is none. The record ends a transitional process when no automatic transition
        /// leaves the target activity. With WriteSubProcessToRoot the record of a subprocess goes
        /// to its root process.
        /// </summary>
        private async Task<WorkflowProcessTransitionHistoryEntity> CreateHistoryRecordAsync(ProcessInstance processInstance, ActivityDefinition from,
            ActivityDefinition to, TransitionClassifier classifier, string triggerName)
        {
            var transitionTime = RuntimeNow;
            var startTransitionTime = processInstance.StartTransitionTime;
            var actorIdentityId = string.IsNullOrEmpty(processInstance.ImpersonatedIdentityId)
                ? processInstance.IdentityId
                : processInstance.ImpersonatedIdentityId;

            return new WorkflowProcessTransitionHistoryEntity
            {
                Id = Guid.NewGuid(),
                ProcessId = WriteSubProcessToRoot ? processInstance.RootProcessId : processInstance.ProcessId,
                ActorIdentityId = actorIdentityId,
                ActorName = await GetIdentityNameAsync(actorIdentityId).ConfigureAwait(false),
                ExecutorIdentityId = processInstance.IdentityId,
                ExecutorName = await GetIdentityNameAsync(processInstance.IdentityId).ConfigureAwait(false),
                FromActivityName = from.Name,
                FromStateName = string.IsNullOrEmpty(from.State) ? processInstance.CurrentState : from.State,
                ToActivityName = to.Name,
                ToStateName = string.IsNullOrEmpty(to.State) ? processInstance.CurrentState : to.State,
                TransitionClassifier = classifier.ToString(),
                TriggerName = triggerName,
                StartTransitionTime = startTransitionTime,
                TransitionTime = transitionTime,
                TransitionDuration = startTransitionTime.HasValue
                    ? (long) Math.Max(0, (transitionTime - startTransitionTime.Value).TotalMilliseconds)
                    : null,
                IsFinalised = to.IsFinal || !processInstance.ProcessScheme.GetAutoTransitionForActivity(to, ForkTransitionSearchType.NotFork).Any(),
                TenantId = processInstance.TenantId
            };
        }

        private async Task<string> GetIdentityNameAsync(string identityId)
        {
            var getUserByIdentity = Runtime?.GetUserByIdentityAsync;
            if (getUserByIdentity == null || string.IsNullOrEmpty(identityId))
                return null;

            return await getUserByIdentity(identityId).ConfigureAwait(false);
        }

        #endregion

        #region Status

        public Task SetWorkflowInitializedAsync(ProcessInstance processInstance)
        {
            return WriteProcessStatusAsync(ProcessIdOf(processInstance), ProcessStatus.Initialized);
        }

        public Task SetWorkflowRunningAsync(ProcessInstance processInstance)
        {
            return TakeRunningStatusAsync(ProcessIdOf(processInstance));
        }

        public Task SetWorkflowIdledAsync(ProcessInstance processInstance)
        {
            return WriteProcessStatusAsync(ProcessIdOf(processInstance), ProcessStatus.Idled);
        }

        public Task SetWorkflowFinalizedAsync(ProcessInstance processInstance)
        {
            return WriteProcessStatusAsync(ProcessIdOf(processInstance), ProcessStatus.Finalized);
        }

        /// <summary>
        /// Running is the exception to "without checking": it is the lock a waiting process takes
        /// through this call (ProcessStatusWait), so it is taken as SetWorkflowRunningAsync takes
        /// it and fails with ImpossibleToSetStatusException when the process is already Running.
        /// </summary>
        public Task SetProcessStatusAsync(Guid processId, ProcessStatus newStatus)
        {
            if (newStatus == null)
                throw new ArgumentNullException(nameof(newStatus));

            return newStatus == ProcessStatus.Running
                ? TakeRunningStatusAsync(processId)
                : WriteProcessStatusAsync(processId, newStatus);
        }

        public async Task<ProcessStatus> GetInstanceStatusAsync(Guid processId)
        {
            var status = (await FindProcessAsync(processId, ProcessProjection.Include(p => p.Status)).ConfigureAwait(false))?.Status;
            if (status == null)
                throw new StatusNotDefinedException();

            return ProcessStatus.All.FirstOrDefault(s => s.Id == status.Status) ?? new ProcessStatus(status.Status, null);
        }

        public async Task<List<Guid>> GetRunningProcessesAsync(string runtimeId = null)
        {
            var filter = ProcessFilter.Eq(p => p.Status.Status, ProcessStatus.Running.Id);
            if (runtimeId != null)
            {
                filter &= ProcessFilter.Eq(p => p.Status.RuntimeId, runtimeId);
            }

            return await Processes.Find(filter).Project(p => p.Id).ToListAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Takes the Running status for this runtime in one conditional update: of the runtimes
        /// that race for a process one wins, the others get ImpossibleToSetStatusException, as they
        /// do when the process is Running already. A process without a status gets one, and a
        /// process that does not exist gives ProcessNotFoundException.
        /// </summary>
        private async Task TakeRunningStatusAsync(Guid processId)
        {
            var result = await Processes.UpdateOneAsync(TakeRunningStatusFilter(processId),
                ProcessUpdate.Set(p => p.Status, NewStatus(ProcessStatus.Running))).ConfigureAwait(false);

            if (result.MatchedCount > 0)
                return;

            throw await IsProcessExistsAsync(processId).ConfigureAwait(false)
                ? new ImpossibleToSetStatusException($"The process {processId:D} is already running.")
                : new ProcessNotFoundException();
        }

        /// <summary>
        /// The process, unless it is Running; a process that has no status yet matches too.
        /// </summary>
        internal static FilterDefinition<WorkflowProcessInstance> TakeRunningStatusFilter(Guid processId)
        {
            return ProcessFilter.And(ProcessFilter.Eq(p => p.Id, processId), ProcessFilter.Ne(p => p.Status.Status, ProcessStatus.Running.Id));
        }

        /// <summary>
        /// Writes the status for this runtime with a new lock whatever the stored status is; a
        /// process that does not exist gives ProcessNotFoundException.
        /// </summary>
        private async Task WriteProcessStatusAsync(Guid processId, ProcessStatus status)
        {
            var result = await Processes.UpdateOneAsync(ProcessFilter.Eq(p => p.Id, processId),
                ProcessUpdate.Set(p => p.Status, NewStatus(status))).ConfigureAwait(false);

            if (result.MatchedCount == 0)
                throw new ProcessNotFoundException();
        }

        private WorkflowProcessInstanceStatus NewStatus(ProcessStatus status)
        {
            return new WorkflowProcessInstanceStatus
            {
                Status = status.Id,
                Lock = Guid.NewGuid(),
                RuntimeId = StatusRuntimeId,
                SetTime = RuntimeNow
            };
        }

        private static Guid ProcessIdOf(ProcessInstance processInstance)
        {
            return processInstance?.ProcessId ?? throw new ArgumentNullException(nameof(processInstance));
        }

        /// <summary>
        /// The runtime a status is set by; GetRunningProcessesAsync finds the processes of a
        /// runtime by it.
        /// </summary>
        private string StatusRuntimeId => Runtime?.Id ?? throw new InvalidOperationException("The provider is not bound to a runtime: call Init first.");

        #endregion
    }
}
