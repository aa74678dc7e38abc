/*
 * Persists workflow process instances in Oracle: the instance record, the named persisted
 * parameters, the transition history and one status row per process. After a transition,
 * UpdatePersistenceStateAsync writes the record update and the history row in one transaction. The
 * status methods change the status row without a transaction and use its LOCKFLAG column as an
 * optimistic lock, so that only one runtime at a time can take a process to Running. Every
 * statement goes through CreateProcessCommand, which binds parameters by name, so one name may
 * appear several times in a statement. DeleteProcessAsync removes the rows that depend on a
 * process before the record itself, in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Oracle.ManagedDataAccess.Client;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Oracle
{
    /// <summary>
    /// Process instances: their records, system and persisted parameters, statuses, transition
    /// history, trees and deletion.
    /// </summary>
    public partial class OracleProvider
    {
        /// <summary>
        /// FillSystemProcessParametersAsync reads these columns by position: 0 to 7 become system
        /// parameters and 8 to 13 become instance properties, so the order must not change on its
        /// own.
        /// </summary>
        private const string ProcessSystemColumns =
            "StateName, ActivityName, PreviousState, PreviousStateForDirect, PreviousStateForReverse, " +
            "PreviousActivity, PreviousActivityForDirect, PreviousActivityForReverse, " +
            "ParentProcessId, RootProcessId, SubprocessName, CreationDate, LastTransitionDate, CalendarName";

        /// <summary>
        /// Shared by the history insert and by GetProcessHistoryAsync, which reads positions 0 to
        /// 14. The insert puts Id before these columns and TenantId after them.
        /// </summary>
        private const string ProcessHistoryColumns =
            "ProcessId, ActorIdentityId, ActorName, ExecutorIdentityId, ExecutorName, FromActivityName, FromStateName, " +
            "ToActivityName, ToStateName, TransitionClassifier, TriggerName, StartTransitionTime, TransitionTime, " +
            "TransitionDuration, IsFinalised";

        #region Process record

        public async Task InitializeProcessAsync(ProcessInstance processInstance)
        {
            // Null input throws before a connection is opened.
            if (processInstance == null)
                throw new ArgumentNullException(nameof(processInstance));

            // A new process stands in the initial activity until its first transition is written;
            // a process that settles without executing anything is never written again.
            var initialActivity = processInstance.ProcessScheme?.InitialActivity;
            // An empty current activity or state falls back to the scheme's initial activity and
            // its state; when neither the instance nor a scheme supplies one, the value is null.
            var activityName = string.IsNullOrEmpty(processInstance.CurrentActivityName) ? initialActivity?.Name : processInstance.CurrentActivityName;
            var stateName = string.IsNullOrEmpty(processInstance.CurrentState) ? initialActivity?.State : processInstance.CurrentState;

            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            // INSERT ... SELECT FROM DUAL WHERE NOT EXISTS writes the row only when no record has
            // this Id, so the affected count tells whether the record is new. :id appears twice
            // but is bound once by name.
            var inserted = await ExecuteProcessCommandAsync(connection, null,
                $"INSERT INTO {WorkflowProcessInstance.ObjectName} (Id, StateName, ActivityName, SchemeId, ParentProcessId, RootProcessId, " +
                "StartingTransition, SubprocessName, CreationDate, CalendarName, TenantId) " +
                "SELECT :id, :stateName, :activityName, :schemeId, :parentProcessId, :rootProcessId, :startingTransition, :subprocessName, :creationDate, :calendarName, :tenantId FROM DUAL " +
                $"WHERE NOT EXISTS (SELECT 1 FROM {WorkflowProcessInstance.ObjectName} WHERE Id = :id)",
                Parameter("id", processInstance.ProcessId),
                Parameter("stateName", stateName),
                Parameter("activityName", activityName),
                Parameter("schemeId", processInstance.SchemeId),
                Parameter("parentProcessId", processInstance.ParentProcessId),
                Parameter("rootProcessId", processInstance.RootProcessId),
                Parameter("startingTransition", processInstance.ProcessScheme?.StartingTransition),
                Parameter("subprocessName", processInstance.SubprocessName),
                Parameter("creationDate", processInstance.CreationDate),
                Parameter("calendarName", processInstance.CalendarName),
                Parameter("tenantId", processInstance.TenantId)).ConfigureAwait(false);

            // Zero rows means a record with this Id was already stored.
            if (inserted == 0)
                throw new ProcessAlredyExistsException();
        }

        public async Task<bool> IsProcessExistsAsync(Guid processId)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            await using var command = CreateProcessCommand(connection, null,
                $"SELECT COUNT(*) FROM {WorkflowProcessInstance.ObjectName} WHERE Id = :id",
                Parameter("id", processId));

            // COUNT comes back as an Oracle NUMBER (decimal).
            return Convert.ToInt32(await command.ExecuteScalarAsync().ConfigureAwait(false)) > 0;
        }

        /// <summary>
        /// Changes only SchemeId; the state, activity and parameters stay as stored.
        /// </summary>
        public async Task BindProcessToNewSchemeAsync(ProcessInstance processInstance)
        {
            if (processInstance == null)
                throw new ArgumentNullException(nameof(processInstance));

            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            var updated = await ExecuteProcessCommandAsync(connection, null,
                $"UPDATE {WorkflowProcessInstance.ObjectName} SET SchemeId = :schemeId WHERE Id = :id",
                Parameter("schemeId", processInstance.SchemeId),
                Parameter("id", processInstance.ProcessId)).ConfigureAwait(false);

            // Zero updated rows means there is no record with this Id.
            if (updated == 0)
                throw new ProcessNotFoundException();
        }

        /// <summary>
        /// Returns the root and every process that names it as root, as a flat list in no set
        /// order; callers rebuild the tree from ParentProcessId.
        /// </summary>
        public async Task<List<IProcessInstanceTreeItem>> GetProcessInstanceTreeAsync(Guid rootProcessId)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            await using var command = CreateProcessCommand(connection, null,
                $"SELECT Id, ParentProcessId, RootProcessId, SubprocessName, StartingTransition FROM {WorkflowProcessInstance.ObjectName} " +
                "WHERE RootProcessId = :rootProcessId OR Id = :rootProcessId",
                Parameter("rootProcessId", rootProcessId));

            var items = new List<IProcessInstanceTreeItem>();
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // The as string casts turn DBNull into null for the optional name and transition
                // columns.
                items.Add(new ProcessInstanceTreeItem
                {
                    Id = ReadGuid(reader, 0),
                    ParentProcessId = ReadNullableGuid(reader, 1),
                    RootProcessId = ReadGuid(reader, 2),
                    SubprocessName = reader[3] as string,
                    StartingTransition = reader[4] as string
                });
            }

            return items;
        }

        /// <summary>
        /// Single-id form of the batch delete, with the same transaction and table order.
        /// </summary>
        public Task DeleteProcessAsync(Guid processId)
        {
            return DeleteProcessAsync(new[] {processId});
        }

        public async Task DeleteProcessAsync(Guid[] processIds)
        {
            if (processIds == null)
                throw new ArgumentNullException(nameof(processIds));

            // Duplicates are removed so a repeated id does not take two places in an IN list. An
            // empty array returns before a connection is opened.
            var ids = processIds.Distinct().ToArray();
            if (ids.Length == 0)
                return;

            // The rows that hang on a process first, its record last, in one transaction.
            var tables = new[]
            {
                (WorkflowProcessInstancePersistence.ObjectName, "ProcessId"),
                (WorkflowProcessTransitionHistory.ObjectName, "ProcessId"),
                (WorkflowProcessTimer.ObjectName, "ProcessId"),
                (WorkflowInbox.ObjectName, "ProcessId"),
                (WorkflowProcessInstanceStatus.ObjectName, "Id"),
                (WorkflowProcessInstance.ObjectName, "Id")
            };

            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            await using var transaction = (OracleTransaction)await connection.BeginTransactionAsync().ConfigureAwait(false);

            // Tables are handled in the listed order and each is split into chunks. With a chunk
            // size of 1000, 2500 ids would give 3 statements for each of the 6 tables, 18 in all.
            foreach (var (table, column) in tables)
            {
                // One IN list a chunk, as a command takes a limited number of parameters.
                foreach (var chunk in ids.Chunk(MaxInListSize))
                {
                    // A fresh list for each statement: InList fills it with the bound values for
                    // the ids of the chunk, and the placeholders it returns go into the IN clause.
                    var parameters = new List<OracleParameter>();
                    await ExecuteProcessCommandAsync(connection, transaction,
                        $"DELETE FROM {table} WHERE {column} IN ({InList("id", chunk, parameters)})",
                        parameters.ToArray()).ConfigureAwait(false);
                }
            }

            // An exception in any delete skips the commit, so the deletes already run in this
            // transaction are not committed.
            await transaction.CommitAsync().ConfigureAwait(false);
        }

        #endregion

        #region Parameters

        /// <summary>
        /// System parameters come first: a missing record throws there, before any persisted
        /// parameter is read.
        /// </summary>
        public async Task FillProcessParametersAsync(ProcessInstance processInstance)
        {
            await FillSystemProcessParametersAsync(processInstance).ConfigureAwait(false);
            await FillPersistedProcessParametersAsync(processInstance).ConfigureAwait(false);
        }

        /// <summary>
        /// Also sets the ids, the subprocess name, the calendar and the dates of the instance from
        /// the record; throws ProcessNotFoundException when the process has no record.
        /// </summary>
        public async Task FillSystemProcessParametersAsync(ProcessInstance processInstance)
        {
            // Null input throws before a connection is opened.
            if (processInstance == null)
                throw new ArgumentNullException(nameof(processInstance));

            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            await using var command = CreateProcessCommand(connection, null,
                $"SELECT {ProcessSystemColumns} FROM {WorkflowProcessInstance.ObjectName} WHERE Id = :id",
                Parameter("id", processInstance.ProcessId));

            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            // No row means there is no record for this ProcessId.
            if (!await reader.ReadAsync().ConfigureAwait(false))
                throw new ProcessNotFoundException();

            // reader[i] as string maps DBNull to null, so previous states and activities that were
            // never set come through as null values.
            processInstance.AddParameters(new List<ParameterDefinitionWithValue>
            {
                ParameterDefinition.Create(DefaultDefinitions.ParameterCurrentState, reader[0] as string),
                ParameterDefinition.Create(DefaultDefinitions.ParameterCurrentActivity, reader[1] as string),
                ParameterDefinition.Create(DefaultDefinitions.ParameterPreviousState, reader[2] as string),
                ParameterDefinition.Create(DefaultDefinitions.ParameterPreviousStateForDirect, reader[3] as string),
                ParameterDefinition.Create(DefaultDefinitions.ParameterPreviousStateForReverse, reader[4] as string),
                ParameterDefinition.Create(DefaultDefinitions.ParameterPreviousActivity, reader[5] as string),
                ParameterDefinition.Create(DefaultDefinitions.ParameterPreviousActivityForDirect, reader[6] as string),
                ParameterDefinition.Create(DefaultDefinitions.ParameterPreviousActivityForReverse, reader[7] as string)
            });

            processInstance.ParentProcessId = ReadNullableGuid(reader, 8);
            processInstance.RootProcessId = ReadGuid(reader, 9);
            processInstance.SubprocessName = reader[10] as string;
            processInstance.CreationDate = reader.GetDateTime(11);
            // The cast to DateTime? yields null when no transition has been written yet and the
            // column is DBNull.
            processInstance.LastTransitionDate = reader[12] as DateTime?;
            processInstance.CalendarName = reader[13] as string;
        }

        public Task FillPersistedProcessParametersAsync(ProcessInstance processInstance)
        {
            return FillPersistedParametersAsync(processInstance, null);
        }

        public Task FillPersistedProcessParameterAsync(ProcessInstance processInstance, string parameterName)
        {
            // Only a non-empty name is accepted here, because a null name would make
            // FillPersistedParametersAsync read every parameter.
            if (string.IsNullOrEmpty(parameterName))
                throw new ArgumentException("Can't be null or empty", nameof(parameterName));

            return FillPersistedParametersAsync(processInstance, parameterName);
        }

        /// <summary>
        /// The batch built from the instance decides which parameters are written or deleted.
        /// </summary>
        public Task SavePersistenceParametersAsync(ProcessInstance processInstance)
        {
            return SavePersistenceParametersBatchAsync(PersistenceParametersBatch.CreateFromProcessInstance(processInstance));
        }

        /// <summary>
        /// Writes or deletes only the named parameter, through the same batch path.
        /// </summary>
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

            // The name filter is added only for a single-parameter read; a null name reads all
            // rows of the process.
            var sql = $"SELECT ParameterName, Value FROM {WorkflowProcessInstancePersistence.ObjectName} WHERE ProcessId = :processId";
            var parameters = new List<OracleParameter> {Parameter("processId", processInstance.ProcessId)};
            if (parameterName != null)
            {
                sql += " AND ParameterName = :parameterName";
                parameters.Add(Parameter("parameterName", parameterName));
            }

            var loaded = new List<ParameterDefinitionWithValue>();

            await using (var connection = await OpenConnectionAsync().ConfigureAwait(false))
            await using (var command = CreateProcessCommand(connection, null, sql, parameters.ToArray()))
            await using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
            {
                while (await reader.ReadAsync().ConfigureAwait(false))
                {
                    var name = reader.GetString(0);
                    // Rows stored under a system parameter name are skipped, so they never replace
                    // the values read from the process record.
                    if (DefaultDefinitions.IsSystemParameter(name))
                        continue;

                    loaded.Add(CreatePersistedParameter(processInstance, name, reader.GetString(1)));
                }
            }

            // AddParameters is called only when something was read; an empty result leaves the
            // instance untouched.
            if (loaded.Count > 0)
            {
                processInstance.AddParameters(loaded);
            }
        }

        private static ParameterDefinitionWithValue CreatePersistedParameter(ProcessInstance processInstance, string name, string serializedValue)
        {
            // The lookup is ordinal and case-sensitive: a stored Amount does not match a declared
            // amount and is read as implicit.
            var declared = processInstance.ProcessScheme?.Parameters?.FirstOrDefault(p => p.Name.Equals(name, StringComparison.Ordinal));

            // For a name that is not declared, has no type or has UnknownParameterType, the stored
            // text itself becomes the value.
            if (declared == null || declared.Type == null || declared.Type == typeof(UnknownParameterType))
            {
                var implicitDefinition = ParameterDefinition.Create(name, typeof(UnknownParameterType), ParameterPurpose.Persistence);
                return ParameterDefinition.CreateFromPersistence(implicitDefinition, serializedValue);
            }

            // Stored values stay persisted even when the scheme now declares the name otherwise.
            var definition = ParameterDefinition.Create(name, declared.Type, ParameterPurpose.Persistence, declared.InitialValue);
            // The declared initial value is carried on the definition, while the stored text is
            // deserialized to the declared type.
            return ParameterDefinition.CreateFromPersistence(definition, ParametersSerializer.Deserialize(serializedValue, declared.Type));
        }

        /// <summary>
        /// Writes the batch in one transaction and then marks its parameters as saved. An insert
        /// or update is written as an update that falls back to an insert, so a parameter set
        /// before the instance was filled does not give a second row.
        /// </summary>
        private async Task SavePersistenceParametersBatchAsync(PersistenceParametersBatch batch)
        {
            // An empty batch returns before a connection is opened and leaves its flags unchanged.
            if (batch.IsEmpty)
                return;

            var table = WorkflowProcessInstancePersistence.ObjectName;

            await using (var connection = await OpenConnectionAsync().ConfigureAwait(false))
            await using (var transaction = (OracleTransaction)await connection.BeginTransactionAsync().ConfigureAwait(false))
            {
                foreach (var parameter in batch.Parameters)
                {
                    // A delete removes the row whatever it holds; a missing row simply affects
                    // nothing.
                    if (parameter.Operation == SerializedParameter.PersistenceOperation.Delete)
                    {
                        await ExecuteProcessCommandAsync(connection, transaction,
                            $"DELETE FROM {table} WHERE ProcessId = :processId AND ParameterName = :name",
                            Parameter("processId", batch.ProcessId),
                            Parameter("name", parameter.Name)).ConfigureAwait(false);
                        continue;
                    }

                    // Update first; the affected count tells whether a row already exists.
                    var updated = await ExecuteProcessCommandAsync(connection, transaction,
                        $"UPDATE {table} SET Value = :value WHERE ProcessId = :processId AND ParameterName = :name",
                        Parameter("value", parameter.SerializedValue),
                        Parameter("processId", batch.ProcessId),
                        Parameter("name", parameter.Name)).ConfigureAwait(false);

                    // Zero rows means no value is stored yet, so a row with a new Id and the
                    // batch's tenant is inserted. Saving Amount twice therefore inserts on the
                    // first call and updates on the second.
                    if (updated == 0)
                    {
                        await ExecuteProcessCommandAsync(connection, transaction,
                            $"INSERT INTO {table} (Id, ProcessId, ParameterName, Value, TenantId) VALUES (:id, :processId, :name, :value, :tenantId)",
                            Parameter("id", Guid.NewGuid()),
                            Parameter("processId", batch.ProcessId),
                            Parameter("name", parameter.Name),
                            Parameter("value", parameter.SerializedValue),
                            Parameter("tenantId", batch.TenantId)).ConfigureAwait(false);
                    }
                }

                await transaction.CommitAsync().ConfigureAwait(false);
            }

            // Flags are committed only after the database commit. If a statement throws, this line
            // is not reached and the batch's flags are not committed.
            batch.CommitFlags();
        }

        #endregion

        #region State and history

        /// <summary>
        /// The record gets the values the executor puts into the system parameters after the
        /// transition (a state only from activities that have one), unless the target activity
        /// disables persisting the state; the history record is written unless the target disables
        /// it or the options turn the history off.
        /// </summary>
        public async Task UpdatePersistenceStateAsync(ProcessInstance processInstance, TransitionDefinition transition)
        {
            // Both arguments are checked before any name lookup or connection.
            if (processInstance == null)
                throw new ArgumentNullException(nameof(processInstance));
            if (transition == null)
                throw new ArgumentNullException(nameof(transition));

            var from = transition.From;
            var to = transition.To;
            // Writing history depends on the provider option and the target's own flag,
            // independently of DisablePersistState.
            var writeHistory = WriteToHistory && !to.DisablePersistTransitionHistory;

            // The names are resolved by the host before the transaction is opened.
            var history = writeHistory
                ? await CreateHistoryRecordAsync(processInstance, from, to, transition.Classifier, GetHistoryTriggerName(processInstance, transition)).ConfigureAwait(false)
                : null;

            // The connection and transaction are opened only after the awaited name lookups have
            // finished.
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            await using var transaction = (OracleTransaction)await connection.BeginTransactionAsync().ConfigureAwait(false);

            // With persisting disabled, the record is left as it is and only the history row, if
            // any, is written in the transaction.
            if (!to.DisablePersistState)
            {
                // :fromActivity is bound once and used both by PreviousActivity and, below, by the
                // direct or reverse column.
                var assignments = new List<string> {"ActivityName = :toActivity", "PreviousActivity = :fromActivity", "LastTransitionDate = :lastTransitionDate"};
                var parameters = new List<OracleParameter>
                {
                    Parameter("id", processInstance.ProcessId),
                    Parameter("toActivity", to.Name),
                    Parameter("fromActivity", from.Name),
                    Parameter("lastTransitionDate", processInstance.LastTransitionDate ?? ProcessTimeNow)
                };

                // A target without a state keeps the stored StateName.
                if (!string.IsNullOrEmpty(to.State))
                {
                    assignments.Add("StateName = :toState");
                    parameters.Add(Parameter("toState", to.State));
                }

                // PreviousState and the direct or reverse state columns change only when the
                // source activity has a state.
                var fromHasState = !string.IsNullOrEmpty(from.State);
                if (fromHasState)
                {
                    assignments.Add("PreviousState = :fromState");
                    parameters.Add(Parameter("fromState", from.State));
                }

                // A Direct transition from Draft (state Draft) to Check (no state) sets
                // ActivityName to Check, sets PreviousActivity, PreviousActivityForDirect,
                // PreviousState and PreviousStateForDirect to Draft, and leaves StateName as it
                // is. Other classifiers touch neither the direct nor the reverse columns.
                if (transition.Classifier == TransitionClassifier.Direct)
                {
                    assignments.Add("PreviousActivityForDirect = :fromActivity");
                    if (fromHasState)
                        assignments.Add("PreviousStateForDirect = :fromState");
                }
                else if (transition.Classifier == TransitionClassifier.Reverse)
                {
                    assignments.Add("PreviousActivityForReverse = :fromActivity");
                    if (fromHasState)
                        assignments.Add("PreviousStateForReverse = :fromState");
                }

                // The assignments are fixed text chosen above; only values are bound.
                await ExecuteProcessCommandAsync(connection, transaction,
                    $"UPDATE {WorkflowProcessInstance.ObjectName} SET {string.Join(", ", assignments)} WHERE Id = :id",
                    parameters.ToArray()).ConfigureAwait(false);
            }

            // The history row shares the transaction, so the record and the history are committed
            // together or not at all.
            if (history != null)
            {
                await InsertHistoryRecordAsync(connection, transaction, history, processInstance.TenantId).ConfigureAwait(false);
            }

            // The transaction is committed even when it holds no statement, that is when both the
            // state and the history are disabled.
            await transaction.CommitAsync().ConfigureAwait(false);
        }

        public async Task WriteInitialRecordToHistoryAsync(ProcessInstance processInstance)
        {
            if (processInstance == null)
                throw new ArgumentNullException(nameof(processInstance));

            // When the scheme has no initial activity, the current activity is used as both source
            // and target.
            var initialActivity = processInstance.ProcessScheme.InitialActivity
                                  ?? processInstance.ProcessScheme.FindActivity(processInstance.CurrentActivityName);

            // The same switches as for transitions: the provider option and the activity's own
            // flag.
            if (!WriteToHistory || initialActivity.DisablePersistTransitionHistory)
                return;

            // Source and target are the same activity; no classifier or trigger is given.
            var history = await CreateHistoryRecordAsync(processInstance, initialActivity, initialActivity, TransitionClassifier.NotSpecified, null)
                .ConfigureAwait(false);

            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            // A single insert, so no transaction is opened.
            await InsertHistoryRecordAsync(connection, null, history, processInstance.TenantId).ConfigureAwait(false);
        }

        public async Task<int> GetProcessHistoryCountAsync(Guid processId)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            await using var command = CreateProcessCommand(connection, null,
                $"SELECT COUNT(*) FROM {WorkflowProcessTransitionHistory.ObjectName} WHERE ProcessId = :processId",
                Parameter("processId", processId));

            return Convert.ToInt32(await command.ExecuteScalarAsync().ConfigureAwait(false));
        }

        /// <summary>
        /// Ordered by TransitionTime with Id breaking ties, so pages are stable; the paging clause
        /// binds into the same list.
        /// </summary>
        public async Task<List<ProcessHistoryItem>> GetProcessHistoryAsync(Guid processId, Paging paging = null)
        {
            var sql = $"SELECT {ProcessHistoryColumns} FROM {WorkflowProcessTransitionHistory.ObjectName} WHERE ProcessId = :processId " +
                      "ORDER BY TransitionTime, Id";
            var parameters = new List<OracleParameter> {Parameter("processId", processId)};
            sql += PageClause(paging, parameters);

            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            await using var command = CreateProcessCommand(connection, null, sql, parameters.ToArray());

            var items = new List<ProcessHistoryItem>();
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // Columns follow ProcessHistoryColumns. The classifier was stored by ToString in
                // InsertHistoryRecordAsync and is parsed back here; null or unknown text gives
                // NotSpecified. The duration comes back as a NUMBER and is converted to long.
                items.Add(new ProcessHistoryItem
                {
                    ProcessId = ReadGuid(reader, 0),
                    ActorIdentityId = reader[1] as string,
                    ActorName = reader[2] as string,
                    ExecutorIdentityId = reader[3] as string,
                    ExecutorName = reader[4] as string,
                    FromActivityName = reader[5] as string,
                    FromStateName = reader[6] as string,
                    ToActivityName = reader[7] as string,
                    ToStateName = reader[8] as string,
                    TransitionClassifier = Enum.TryParse<TransitionClassifier>(reader[9] as string, out var classifier) ? classifier : TransitionClassifier.NotSpecified,
                    TriggerName = reader[10] as string,
                    StartTransitionTime = reader[11] as DateTime?,
                    TransitionTime = reader.GetDateTime(12),
                    TransitionDuration = reader.IsDBNull(13) ? null : Convert.ToInt64(reader.GetValue(13)),
                    IsFinalised = ReadBoolean(reader, 14)
                });
            }

            return items;
        }

        /// <summary>
        /// The command or timer of the transition; a transition the executor made up to set an
        /// activity directly (it has no name) is recorded under the current command, e.g. SetState.
        /// </summary>
        private static string GetHistoryTriggerName(ProcessInstance processInstance, TransitionDefinition transition)
        {
            // The name reference of the transition's trigger wins whenever it is set.
            var nameRef = transition.Trigger?.NameRef;
            if (!string.IsNullOrEmpty(nameRef))
                return nameRef;

            // Only an unnamed transition falls back to the current command; a named transition
            // without a trigger name gets null.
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
        private async Task<ProcessHistoryItem> CreateHistoryRecordAsync(ProcessInstance processInstance, ActivityDefinition from, ActivityDefinition to,
            TransitionClassifier classifier, string triggerName)
        {
            // A single clock read serves both as the transition time and as the end point of the
            // duration.
            var transitionTime = ProcessTimeNow;
            var startTransitionTime = processInstance.StartTransitionTime;
            // An empty impersonated id counts as none, and the executor then becomes the actor.
            var actorIdentityId = string.IsNullOrEmpty(processInstance.ImpersonatedIdentityId)
                ? processInstance.IdentityId
                : processInstance.ImpersonatedIdentityId;

            // Duration example: a start of 10:00:00.000 and a time now of 10:00:01.250 give 1250
            // ms. A start later than now is clamped to 0, and a missing start gives null. The two
            // name lookups are awaited one after the other.
            return new ProcessHistoryItem
            {
                ProcessId = WriteSubProcessToRoot ? processInstance.RootProcessId : processInstance.ProcessId,
                ActorIdentityId = actorIdentityId,
                ActorName = await GetIdentityNameAsync(actorIdentityId).ConfigureAwait(false),
                ExecutorIdentityId = processInstance.IdentityId,
                ExecutorName = await GetIdentityNameAsync(processInstance.IdentityId).ConfigureAwait(false),
                FromActivityName = from.Name,
                FromStateName = string.IsNullOrEmpty(from.State) ? processInstance.CurrentState : from.State,
                ToActivityName = to.Name,
                ToStateName = string.IsNullOrEmpty(to.State) ? processInstance.CurrentState : to.State,
                TransitionClassifier = classifier,
                TriggerName = triggerName,
                StartTransitionTime = startTransitionTime,
                TransitionTime = transitionTime,
                TransitionDuration = startTransitionTime.HasValue
                    ? (long) Math.Max(0, (transitionTime - startTransitionTime.Value).TotalMilliseconds)
                    : null,
                IsFinalised = to.IsFinal || !processInstance.ProcessScheme.GetAutoTransitionForActivity(to, ForkTransitionSearchType.NotFork).Any()
            };
        }

        /// <summary>
        /// Returns null without a runtime, without its lookup or for an empty id, so history rows
        /// can carry null names.
        /// </summary>
        private async Task<string> GetIdentityNameAsync(string identityId)
        {
            var getUserByIdentity = Runtime?.GetUserByIdentityAsync;
            if (getUserByIdentity == null || string.IsNullOrEmpty(identityId))
                return null;

            return await getUserByIdentity(identityId).ConfigureAwait(false);
        }

        /// <summary>
        /// Each call inserts a row with a new Id. The classifier is stored as its enum name, and
        /// the tenant is the one passed in, not a property of the item.
        /// </summary>
        private Task<int> InsertHistoryRecordAsync(OracleConnection connection, OracleTransaction transaction, ProcessHistoryItem item, string tenantId)
        {
            return ExecuteProcessCommandAsync(connection, transaction,
                $"INSERT INTO {WorkflowProcessTransitionHistory.ObjectName} (Id, {ProcessHistoryColumns}, TenantId) " +
                "VALUES (:id, :processId, :actorIdentityId, :actorName, :executorIdentityId, :executorName, :fromActivityName, :fromStateName, " +
                ":toActivityName, :toStateName, :transitionClassifier, :triggerName, :startTransitionTime, :transitionTime, :transitionDuration, :isFinalised, :tenantId)",
                Parameter("id", Guid.NewGuid()),
                Parameter("processId", item.ProcessId),
                Parameter("actorIdentityId", item.ActorIdentityId),
                Parameter("actorName", item.ActorName),
                Parameter("executorIdentityId", item.ExecutorIdentityId),
                Parameter("executorName", item.ExecutorName),
                Parameter("fromActivityName", item.FromActivityName),
                Parameter("fromStateName", item.FromStateName),
                Parameter("toActivityName", item.ToActivityName),
                Parameter("toStateName", item.ToStateName),
                Parameter("transitionClassifier", item.TransitionClassifier.ToString()),
                Parameter("triggerName", item.TriggerName),
                Parameter("startTransitionTime", item.StartTransitionTime),
                Parameter("transitionTime", item.TransitionTime),
                Parameter("transitionDuration", item.TransitionDuration),
                Parameter("isFinalised", item.IsFinalised),
                Parameter("tenantId", tenantId));
        }

        #endregion

        #region Status

        /// <summary>
        /// Statuses other than Running are written without a lock check; see
        /// WriteProcessStatusAsync.
        /// </summary>
        public Task SetWorkflowInitializedAsync(ProcessInstance processInstance)
        {
            return WriteProcessStatusAsync(ProcessIdOf(processInstance), ProcessStatus.Initialized);
        }

        /// <summary>
        /// Running goes through the lock check and can fail with ImpossibleToSetStatusException.
        /// </summary>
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
            // A null status throws before any database access.
            if (newStatus == null)
                throw new ArgumentNullException(nameof(newStatus));

            return newStatus == ProcessStatus.Running
                ? TakeRunningStatusAsync(processId)
                : WriteProcessStatusAsync(processId, newStatus);
        }

        public async Task<ProcessStatus> GetInstanceStatusAsync(Guid processId)
        {
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            await using var command = CreateProcessCommand(connection, null,
                $"SELECT Status FROM {WorkflowProcessInstanceStatus.ObjectName} WHERE Id = :id",
                Parameter("id", processId));

            // A missing row and a null Status both give StatusNotDefinedException.
            var status = await command.ExecuteScalarAsync().ConfigureAwait(false);
            if (status == null || status is DBNull)
                throw new StatusNotDefinedException();

            // The status column holds the numeric id, read as a byte.
            var id = Convert.ToByte(status);
            // An id that is not among the known statuses gives a new ProcessStatus built from that
            // id, rather than an error.
            return ProcessStatus.All.FirstOrDefault(s => s.Id == id) ?? new ProcessStatus(id, null);
        }

        public async Task<List<Guid>> GetRunningProcessesAsync(string runtimeId = null)
        {
            var sql = $"SELECT Id FROM {WorkflowProcessInstanceStatus.ObjectName} WHERE Status = :running";
            var parameters = new List<OracleParameter> {Parameter("running", ProcessStatus.Running.Id)};
            // A null runtimeId lists the Running processes of every runtime.
            if (runtimeId != null)
            {
                sql += " AND RuntimeId = :runtimeId";
                parameters.Add(Parameter("runtimeId", runtimeId));
            }

            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);
            await using var command = CreateProcessCommand(connection, null, sql, parameters.ToArray());

            var ids = new List<Guid>();
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                ids.Add(ReadGuid(reader, 0));
            }

            return ids;
        }

        /// <summary>
        /// Takes the Running status for this runtime. The status row is read and then changed only
        /// if it still has the lock that was read, with a new lock: of the runtimes that race for
        /// a process one wins, the others get ImpossibleToSetStatusException, as they do when the
        /// process is Running already. A process without a status row gets one, and a process that
        /// does not exist gives ProcessNotFoundException.
        /// </summary>
        private async Task TakeRunningStatusAsync(Guid processId)
        {
            // No transaction is used: the lock comparison in the final update decides the race.
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            ProcessStatus currentStatus = null;
            Guid? currentLock = null;
            await using (var command = CreateProcessCommand(connection, null,
                             $"SELECT Status, LOCKFLAG FROM {WorkflowProcessInstanceStatus.ObjectName} WHERE Id = :id",
                             Parameter("id", processId)))
            await using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
            {
                // With no row, both the status and the lock stay null.
                if (await reader.ReadAsync().ConfigureAwait(false))
                {
                    currentStatus = new ProcessStatus(Convert.ToByte(reader[0]), null);
                    currentLock = ReadNullableGuid(reader, 1);
                }
            }

            // Missing row: the merge runs without overwrite, so it affects 0 rows if another
            // runtime inserted the row first.
            if (currentStatus == null)
            {
                // One affected row means this runtime created the status row as Running, and
                // nothing is left to do.
                if (await InsertProcessStatusAsync(connection, processId, ProcessStatus.Running, false).ConfigureAwait(false) > 0)
                    return;

                // Zero rows has two causes. If the record exists, another runtime created the
                // status row first; if there is no record, the process is unknown.
                throw await IsProcessRecordStoredAsync(connection, processId).ConfigureAwait(false)
                    ? new ImpossibleToSetStatusException($"The status of the process {processId:D} was set by another runtime.")
                    : new ProcessNotFoundException();
            }

            // Running held by any runtime, this one included, is refused.
            if (currentStatus == ProcessStatus.Running)
                throw new ImpossibleToSetStatusException($"The process {processId:D} is already running.");

            // Runtimes A and B both read Idled with lock L1. A's update stores lock L2, so B's
            // condition on L1 matches nothing, B's update affects 0 rows, and B throws below.
            var updated = await ExecuteProcessCommandAsync(connection, null,
                $"UPDATE {WorkflowProcessInstanceStatus.ObjectName} SET Status = :status, LOCKFLAG = :newLock, RuntimeId = :runtimeId, SetTime = :setTime " +
                $"WHERE Id = :id AND {NullSafeEquals("LOCKFLAG", "oldLock")}",
                Parameter("status", ProcessStatus.Running.Id),
                Parameter("newLock", Guid.NewGuid()),
                Parameter("runtimeId", StatusRuntimeId),
                Parameter("setTime", ProcessTimeNow),
                Parameter("id", processId),
                Parameter("oldLock", currentLock)).ConfigureAwait(false);

            if (updated == 0)
                throw new ImpossibleToSetStatusException($"The status of the process {processId:D} was changed by another runtime.");
        }

        /// <summary>
        /// Writes the status for this runtime with a new lock whatever the stored status is; a
        /// process without a status row gets one, and a process that does not exist gives
        /// ProcessNotFoundException.
        /// </summary>
        private async Task WriteProcessStatusAsync(Guid processId, ProcessStatus status)
        {
            // The plain update is tried first, with no lock check, since a status row usually
            // exists.
            await using var connection = await OpenConnectionAsync().ConfigureAwait(false);

            var updated = await ExecuteProcessCommandAsync(connection, null,
                $"UPDATE {WorkflowProcessInstanceStatus.ObjectName} SET Status = :status, LOCKFLAG = :newLock, RuntimeId = :runtimeId, SetTime = :setTime WHERE Id = :id",
                Parameter("status", status.Id),
                Parameter("newLock", Guid.NewGuid()),
                Parameter("runtimeId", StatusRuntimeId),
                Parameter("setTime", ProcessTimeNow),
                Parameter("id", processId)).ConfigureAwait(false);

            // A row existed and now holds the new status, lock, runtime and time.
            if (updated > 0)
                return;

            // Overwrite is true here: a row inserted by another runtime between the update and
            // this point is updated by the merge. Zero rows then means the process record is
            // missing.
            if (await InsertProcessStatusAsync(connection, processId, status, true).ConfigureAwait(false) == 0)
                throw new ProcessNotFoundException();
        }

        /// <summary>
        /// Inserts the status row of a stored process, with the tenant of its record; returns 0
        /// when the process is not stored, or when a row exists already and overwrite is false.
        /// </summary>
        private Task<int> InsertProcessStatusAsync(OracleConnection connection, Guid processId, ProcessStatus status, bool overwrite)
        {
            // Without overwrite the merge has no WHEN MATCHED branch, so an existing row makes it
            // affect 0 rows.
            var whenMatched = overwrite
                ? "WHEN MATCHED THEN UPDATE SET Status = :status, LOCKFLAG = :newLock, RuntimeId = :runtimeId, SetTime = :setTime "
                : string.Empty;

            // The source is the process record itself. A missing record gives an empty source and
            // nothing is written; the tenant is copied from the record.
            return ExecuteProcessCommandAsync(connection, null,
                $"MERGE INTO {WorkflowProcessInstanceStatus.ObjectName} t " +
                $"USING (SELECT p.Id, p.TenantId FROM {WorkflowProcessInstance.ObjectName} p WHERE p.Id = :id) s ON (t.Id = s.Id) " +
                whenMatched +
                "WHEN NOT MATCHED THEN INSERT (Id, Status, LOCKFLAG, RuntimeId, SetTime, TenantId) " +
                "VALUES (s.Id, :status, :newLock, :runtimeId, :setTime, s.TenantId)",
                Parameter("status", status.Id),
                Parameter("newLock", Guid.NewGuid()),
                Parameter("runtimeId", StatusRuntimeId),
                Parameter("setTime", ProcessTimeNow),
                Parameter("id", processId));
        }

        /// <summary>
        /// Used to tell the two reasons for a zero-row merge apart when taking the Running status.
        /// </summary>
        private async Task<bool> IsProcessRecordStoredAsync(OracleConnection connection, Guid processId)
        {
            await using var command = CreateProcessCommand(connection, null,
                $"SELECT COUNT(*) FROM {WorkflowProcessInstance.ObjectName} WHERE Id = :id",
                Parameter("id", processId));

            // COUNT comes back as an Oracle NUMBER (decimal).
            return Convert.ToInt32(await command.ExecuteScalarAsync().ConfigureAwait(false)) > 0;
        }

        /// <summary>
        /// A null instance throws before any connection is opened.
        /// </summary>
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

        #region Commands

        /// <summary>
        /// The clock of the bound runtime (UTC or local as the runtime is set up); UTC before Init.
        /// </summary>
        private DateTime ProcessTimeNow => Runtime?.RuntimeDateTimeNow ?? DateTime.UtcNow;

        /// <summary>
        /// BindByName lets a statement use one name several times and list its parameters in any
        /// order. The caller owns and disposes the returned command.
        /// </summary>
        private OracleCommand CreateProcessCommand(OracleConnection connection, OracleTransaction transaction, string sql, params OracleParameter[] parameters)
        {
            var command = new OracleCommand(sql, connection) { CommandTimeout = GlobalCommandTimeout, Transaction = transaction, BindByName = true };
            command.Parameters.AddRange(parameters);
            return command;
        }

        /// <summary>
        /// Returns the number of affected rows; callers use it to tell an update from an insert and
        /// a found process from a missing one.
        /// </summary>
        private async Task<int> ExecuteProcessCommandAsync(OracleConnection connection, OracleTransaction transaction, string sql, params OracleParameter[] parameters)
        {
            await using var command = CreateProcessCommand(connection, transaction, sql, parameters);
            return await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        #endregion
    }
}
