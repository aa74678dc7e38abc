using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Runtime.Timers;

namespace RenvoVio.Workflow.Core.Persistence
{
    /// <summary>
    /// Stores the state of a workflow runtime: process instances, their parameters and statuses,
    /// transition history, timers, the runtimes of a multi-server setup, inbox and approval
    /// history, assignments, forms and global parameters.
    /// </summary>
    public interface IPersistenceProvider
    {
        #region Provider

        /// <summary>
        /// Kind of the storage: "Mssql", "Postgres", "Mysql", "Oracle" or "Mongo".
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Connection string of the storage.
        /// </summary>
        string ConnectionString { get; }

        /// <summary>
        /// Binds the provider to the runtime whose id, clock and builder it uses.
        /// </summary>
        void Init(WorkflowRuntime runtime);

        #endregion

        #region Processes

        /// <summary>
        /// Inserts the process record of a new instance; throws ProcessAlredyExistsException when the id is taken.
        /// </summary>
        Task InitializeProcessAsync(ProcessInstance processInstance);

        /// <summary>
        /// Fills the system and the persisted parameters of the instance from storage.
        /// </summary>
        Task FillProcessParametersAsync(ProcessInstance processInstance);

        /// <summary>
        /// Fills the persisted parameters of the instance from storage.
        /// </summary>
        Task FillPersistedProcessParametersAsync(ProcessInstance processInstance);

        /// <summary>
        /// Fills the one persisted parameter of the instance from storage, if it is stored.
        /// </summary>
        Task FillPersistedProcessParameterAsync(ProcessInstance processInstance, string parameterName);

        /// <summary>
        /// Fills the system parameters (state, activity, previous states, ids, tenant) of the instance from its process record.
        /// </summary>
        Task FillSystemProcessParametersAsync(ProcessInstance processInstance);

        /// <summary>
        /// Writes the persisted parameters of the instance; a parameter with a null value is deleted.
        /// </summary>
        Task SavePersistenceParametersAsync(ProcessInstance processInstance);

        /// <summary>
        /// Writes the one persisted parameter of the instance; a null value deletes it.
        /// </summary>
        Task SavePersistenceParameterAsync(ProcessInstance processInstance, string parameterName);

        /// <summary>
        /// Writes the current and previous state and activity of the instance after the transition, and its history record.
        /// </summary>
        Task UpdatePersistenceStateAsync(ProcessInstance processInstance, TransitionDefinition transition);

        /// <summary>
        /// Writes the history record of the initial activity of the instance.
        /// </summary>
        Task WriteInitialRecordToHistoryAsync(ProcessInstance processInstance);

        /// <summary>
        /// Sets the status of the process without checking its current status.
        /// </summary>
        Task SetProcessStatusAsync(Guid processId, ProcessStatus newStatus);

        /// <summary>
        /// Returns the stored status of the process; throws StatusNotDefinedException when the process has no status record.
        /// </summary>
        Task<ProcessStatus> GetInstanceStatusAsync(Guid processId);

        /// <summary>
        /// Sets the Initialized status, locked to this runtime.
        /// </summary>
        Task SetWorkflowInitializedAsync(ProcessInstance processInstance);

        /// <summary>
        /// Sets the Running status; throws ImpossibleToSetStatusException when the process is already Running.
        /// </summary>
        Task SetWorkflowRunningAsync(ProcessInstance processInstance);

        /// <summary>
        /// Sets the Idled status.
        /// </summary>
        Task SetWorkflowIdledAsync(ProcessInstance processInstance);

        /// <summary>
        /// Sets the Finalized status.
        /// </summary>
        Task SetWorkflowFinalizedAsync(ProcessInstance processInstance);

        /// <summary>
        /// Returns the ids of the Running processes of the runtime (any runtime when runtimeId is null).
        /// </summary>
        Task<List<Guid>> GetRunningProcessesAsync(string runtimeId = null);

        /// <summary>
        /// Returns the number of transition history records of the process.
        /// </summary>
        Task<int> GetProcessHistoryCountAsync(Guid processId);

        /// <summary>
        /// Returns the transition history records of the process in transition time order, one page when paging is given.
        /// </summary>
        Task<List<ProcessHistoryItem>> GetProcessHistoryAsync(Guid processId, Paging paging = null);

        /// <summary>
        /// True when the process record with the id exists.
        /// </summary>
        Task<bool> IsProcessExistsAsync(Guid processId);

        /// <summary>
        /// Returns the tree items (ids, parent, subprocess name, starting transition) of the root process and of every subprocess under it.
        /// </summary>
        Task<List<IProcessInstanceTreeItem>> GetProcessInstanceTreeAsync(Guid rootProcessId);

        /// <summary>
        /// Writes the scheme id of the instance to its process record, so the process runs on that scheme from now on.
        /// </summary>
        Task BindProcessToNewSchemeAsync(ProcessInstance processInstance);

        /// <summary>
        /// Deletes the process with its status, parameters, transition history, timers and inbox records; a missing process is ignored.
        /// </summary>
        Task DeleteProcessAsync(Guid processId);

        /// <summary>
        /// Deletes the processes with their statuses, parameters, transition history, timers and inbox records; missing processes are ignored.
        /// </summary>
        Task DeleteProcessAsync(Guid[] processIds);

        #endregion

        #region Timers

        /// <summary>
        /// Registers the timer of the process; an existing timer of the name is moved to the new time unless notOverrideIfExists is true.
        /// </summary>
        Task RegisterTimerAsync(Guid processId, Guid rootProcessId, string name, DateTime nextExecutionDateTime, string tenantId, bool notOverrideIfExists);

        /// <summary>
        /// Deletes the timers of the process except those named in timersIgnoreList.
        /// </summary>
        Task ClearTimersAsync(Guid processId, List<string> timersIgnoreList);

        /// <summary>
        /// Deletes the timer with the id.
        /// </summary>
        Task DeleteTimerAsync(Guid timerId);

        /// <summary>
        /// Deletes the timers of the process that are marked as ignored, so they can be registered again.
        /// </summary>
        Task DeleteInactiveTimersByProcessIdAsync(Guid processId);

        /// <summary>
        /// Marks the timer as ignored (taken for execution) and returns the number of rows changed; 0 means another runtime took it.
        /// </summary>
        Task<int> SetTimerIgnoreAsync(Guid timerId);

        /// <summary>
        /// Returns the timers registered for the process.
        /// </summary>
        Task<List<ProcessTimer>> GetTimersForProcessAsync(Guid processId);

        /// <summary>
        /// Returns up to maxCount due timers that are not ignored, the earliest first.
        /// </summary>
        Task<List<Model.WorkflowTimer>> GetTopTimersToExecuteAsync(int maxCount);

        /// <summary>
        /// Reserves the next run of the timer category for this runtime, moving the stored time on by the interval in milliseconds; returns the run time, or null when none was reserved.
        /// </summary>
        Task<DateTime?> GetNextTimerDateAsync(TimerCategory timerCategory, int timerInterval);

        #endregion

        #region Runtimes

        /// <summary>
        /// Inserts the runtime record with the status and returns it.
        /// </summary>
        Task<WorkflowRuntimeModel> CreateWorkflowRuntimeAsync(string runtimeId, RuntimeStatus status);

        /// <summary>
        /// Returns the runtime record, or null when it does not exist.
        /// </summary>
        Task<WorkflowRuntimeModel> GetWorkflowRuntimeModelAsync(string runtimeId);

        /// <summary>
        /// Returns all runtime records.
        /// </summary>
        Task<List<WorkflowRuntimeModel>> GetWorkflowRuntimesAsync();

        /// <summary>
        /// Sets the status if the record still has the lock of the model and returns the record with its new lock; throws ImpossibleToSetRuntimeStatusException otherwise.
        /// </summary>
        Task<WorkflowRuntimeModel> UpdateWorkflowRuntimeStatusAsync(WorkflowRuntimeModel runtime, RuntimeStatus status);

        /// <summary>
        /// Sets the restorer if the record still has the lock of the model; returns false and the unchanged model otherwise.
        /// </summary>
        Task<(bool, WorkflowRuntimeModel)> UpdateWorkflowRuntimeRestorerAsync(WorkflowRuntimeModel runtime, string restorerId);

        /// <summary>
        /// Writes the current time as the last alive signal of this runtime.
        /// </summary>
        Task SendRuntimeLastAliveSignalAsync();

        /// <summary>
        /// True when a runtime record other than a Single or a finished (Dead, Terminated) one exists.
        /// </summary>
        Task<bool> MultiServerRuntimesExistAsync();

        /// <summary>
        /// Returns the number of multi-server runtimes other than the one with the id that are not Dead or Terminated.
        /// </summary>
        Task<int> ActiveMultiServerRuntimesCountAsync(string currentRuntimeId);

        #endregion

        #region Inbox and approvals

        /// <summary>
        /// Inserts the inbox records.
        /// </summary>
        Task InsertInboxAsync(List<InboxItem> inboxItems);

        /// <summary>
        /// Deletes the inbox records of the process.
        /// </summary>
        Task DropWorkflowInboxAsync(Guid processId);

        /// <summary>
        /// Returns the inbox records of the process, one page when paging is given, with command names localized to the culture.
        /// </summary>
        Task<List<InboxItem>> GetInboxByProcessIdAsync(Guid processId, Paging paging = null, CultureInfo culture = null);

        /// <summary>
        /// Returns the processes the identity made transitions in, one page when paging is given.
        /// </summary>
        Task<List<OutboxItem>> GetOutboxByIdentityIdAsync(string identityId, Paging paging = null);

        /// <summary>
        /// Completes the open approval history record of the process with the item, or inserts the item when none is open.
        /// </summary>
        Task FillApprovalHistoryAsync(ApprovalHistoryItem approvalHistoryItem);

        /// <summary>
        /// Deletes the approval history records of the process that no transition completed.
        /// </summary>
        Task DropEmptyApprovalHistoryAsync(Guid processId);

        /// <summary>
        /// Returns the approval history of the process in Sort order, one page when paging is given.
        /// </summary>
        Task<List<ApprovalHistoryItem>> GetApprovalHistoryByProcessIdAsync(Guid processId, Paging paging = null);

        #endregion

        #region Assignments

        /// <summary>
        /// Returns the assignments that match the filter, ordered by the sortings, one page when paging is given.
        /// </summary>
        Task<List<Assignment>> GetAssignmentsAsync(AssignmentFilter filter, List<Sorting> sortings = null, Paging paging = null);

        /// <summary>
        /// Inserts an assignment of the process from the form.
        /// </summary>
        Task CreateAssignmentAsync(Guid processId, AssignmentCreationForm form);

        /// <summary>
        /// Writes every field of the stored assignment with the same id.
        /// </summary>
        Task UpdateAssignmentAsync(Assignment assignment);

        /// <summary>
        /// Deletes the assignment with the id.
        /// </summary>
        Task DeleteAssignmentAsync(Guid assignmentId);

        #endregion

        #region Forms

        /// <summary>
        /// Creates a new form version (the given one, or the latest plus one) with the definition and makes it the active one.
        /// </summary>
        Task<WorkflowForm> CreateNewFormVersionAsync(string name, string defaultDefinition, int? version = null, string tenantId = null);

        /// <summary>
        /// Returns the active version of the form, creating version 1 with the definition when the form does not exist.
        /// </summary>
        Task<WorkflowForm> CreateNewFormIfNotExistsAsync(string name, string defaultDefinition, string tenantId = null);

        /// <summary>
        /// Deletes every version of the form.
        /// </summary>
        Task DeleteFormAsync(string name, string tenantId = null);

        #endregion

        #region Schemes

        /// <summary>
        /// Returns all designer schemes with their code and text.
        /// </summary>
        Task<List<SchemeItem>> GetSchemesAsync();

        /// <summary>
        /// Returns the codes of the designer schemes of the tenant; those without a tenant when tenantId is null.
        /// </summary>
        Task<List<string>> GetSchemeCodesAsync(string tenantId);

        #endregion

        #region Global parameters

        /// <summary>
        /// Returns the global parameter of the type and name, or default(T) when it is not stored.
        /// </summary>
        Task<T> LoadGlobalParameterAsync<T>(string type, string name);

        /// <summary>
        /// Returns all global parameters of the type, ordered by the sorting when it is given.
        /// </summary>
        Task<List<T>> LoadGlobalParametersAsync<T>(string type, Sorting sort = null);

        /// <summary>
        /// Inserts or replaces the global parameter of the type and name.
        /// </summary>
        Task SaveGlobalParameterAsync<T>(string type, string name, T value);

        /// <summary>
        /// Deletes the global parameter of the type and name, or every one of the type when name is null.
        /// </summary>
        Task DeleteGlobalParametersAsync(string type, string name = null);

        /// <summary>
        /// Returns the tenant global parameter of the key, or default(T) when it is not stored.
        /// </summary>
        Task<T> LoadTenantGlobalParameterAsync<T>(TenantGlobalParameterKey key);

        /// <summary>
        /// Returns the values of the tenant global parameters in the scope.
        /// </summary>
        Task<List<T>> LoadTenantGlobalParametersAsync<T>(TenantGlobalParameterScope scope, Sorting sort = null);

        /// <summary>
        /// Returns the tenant global parameters in the scope keyed by name.
        /// </summary>
        Task<Dictionary<string, T>> LoadTenantGlobalParametersWithNamesAsync<T>(TenantGlobalParameterScope scope, Sorting sort = null);

        /// <summary>
        /// Returns one page of the tenant global parameters in the scope and their total count.
        /// </summary>
        Task<PagedResponse<T>> LoadTenantGlobalParametersWithPagingAsync<T>(TenantGlobalParameterScope scope, Paging paging, Sorting sort = null);

        /// <summary>
        /// Inserts or replaces the tenant global parameter of the key.
        /// </summary>
        Task SaveTenantGlobalParameterAsync<T>(TenantGlobalParameterKey key, T value);

        /// <summary>
        /// Deletes the tenant global parameter of the key.
        /// </summary>
        Task DeleteTenantGlobalParameterAsync(TenantGlobalParameterKey key);

        /// <summary>
        /// Deletes every tenant global parameter in the scope.
        /// </summary>
        Task DeleteTenantGlobalParametersAsync(TenantGlobalParameterScope scope);

        #endregion
    }
}
