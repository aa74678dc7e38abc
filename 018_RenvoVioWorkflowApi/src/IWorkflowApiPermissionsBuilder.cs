/*
 * Declares a fluent builder that composes a permissions value from operation and tenant rules. The
 * value moves in text form through GetValue, SetValue and ValidateValue. The operation entry
 * points return the operation-level builder, so Allow and Deny lists can follow in the same chain,
 * while the tenant calls return this base builder. The same file holds WorkflowApiOperationId, the
 * catalogue of operation ID strings. These strings are in the format Operation's constructor
 * accepts and are the IDs its per-operation authorization assertion checks.
 */
namespace RenvoVio.Workflow.Api;

public interface IWorkflowApiPermissionsBuilder
{
    /// <summary>
    /// Returns the operation-level builder, so Allow or Deny can follow in the same chain;
    /// DenyAllOperations below does the same.
    /// </summary>
    IWorkflowApiOperationPermissionsBuilder AllowAllOperations();
    
    IWorkflowApiOperationPermissionsBuilder DenyAllOperations();
    
    IWorkflowApiPermissionsBuilder AllowAllTenants();
    
    /// <summary>
    /// The params overload and the IEnumerable overload take the same tenant IDs in two call
    /// shapes; the DenyAllTenantsExcept pair below works the same way.
    /// </summary>
    IWorkflowApiPermissionsBuilder AllowAllTenantsExcept(params string[] tenantIds);
    
    IWorkflowApiPermissionsBuilder AllowAllTenantsExcept(IEnumerable<string> tenantIds);

    IWorkflowApiPermissionsBuilder DenyAllTenants();
    
    IWorkflowApiPermissionsBuilder DenyAllTenantsExcept(params string[] tenantIds);
    
    IWorkflowApiPermissionsBuilder DenyAllTenantsExcept(IEnumerable<string> tenantIds);

    /// <summary>
    /// GetValue, SetValue and ValidateValue work on the builder's text form; SetValue returns the
    /// builder so further calls can chain after it.
    /// </summary>
    string GetValue();
    
    IWorkflowApiPermissionsBuilder SetValue(string value);
    
    bool ValidateValue(string value);
}

/// <summary>
/// Every ID here follows the pattern enforced by Operation's constructor: lowercase, dot-separated
/// segments with hyphens allowed only inside a segment. The second segment sorts the IDs into
/// groups: liveness and readiness, search, data, rpc and designer. Operation.Map checks the
/// "workflow-api.rpc" prefix, and the authorization assertion receives the whole ID, so renaming a
/// constant changes both its filtering and its permission checks.
/// </summary>
public static class WorkflowApiOperationId
{
    public const string Liveness = "workflow-api.liveness";
    
    public const string Readiness = "workflow-api.readiness";
    
    /// <summary>
    /// Two-segment ID that still passes Operation's regex, because the hyphen in "tenant-readiness"
    /// sits inside its segment.
    /// </summary>
    public const string TenantReadiness = "workflow-api.tenant-readiness";
    
    /// <summary>
    /// Search IDs nest by resource: "workflow-api.search.processes.timers" extends the processes ID
    /// with one child segment.
    /// </summary>
    public const string SearchRuntimes = "workflow-api.search.runtimes";
    
    public const string SearchGlobalParameters = "workflow-api.search.global-parameters";
    
    public const string SearchSchemes = "workflow-api.search.schemes";
    
    public const string SearchStatuses = "workflow-api.search.statuses";
    
    public const string SearchProcesses = "workflow-api.search.processes";
    
    public const string SearchProcessesParameters = "workflow-api.search.processes.parameters";
    
    public const string SearchProcessesTimers = "workflow-api.search.processes.timers";

    public const string SearchProcessesTransitions = "workflow-api.search.processes.transitions";
    
    public const string SearchProcessesApprovals = "workflow-api.search.processes.approvals";

    public const string SearchProcessesInboxEntries = "workflow-api.search.processes.inbox-entries";
    
    /// <summary>
    /// Data IDs end in an action segment (get-collection, create-collection, delete-collection,
    /// get, create, update or delete), and not every resource declares every action; runtimes have
    /// only the two read actions.
    /// </summary>
    public const string DataRuntimesGetCollection = "workflow-api.data.runtimes.get-collection";
    
    public const string DataRuntimesGet = "workflow-api.data.runtimes.get";
    
    
    public const string DataGlobalParametersGetCollection = "workflow-api.data.global-parameters.get-collection";
    
    public const string DataGlobalParametersCreateCollection = "workflow-api.data.global-parameters.create-collection";

    public const string DataGlobalParametersDeleteCollection = "workflow-api.data.global-parameters.delete-collection";
    
    public const string DataGlobalParametersGet = "workflow-api.data.global-parameters.get";
    
    public const string DataGlobalParametersCreate = "workflow-api.data.global-parameters.create";
    
    public const string DataGlobalParametersUpdate = "workflow-api.data.global-parameters.update";
    
    public const string DataGlobalParametersDelete = "workflow-api.data.global-parameters.delete";

    
    public const string DataSchemesGetCollection = "workflow-api.data.schemes.get-collection";
    
    public const string DataSchemesCreateCollection = "workflow-api.data.schemes.create-collection";

    public const string DataSchemesDeleteCollection = "workflow-api.data.schemes.delete-collection";
    
    public const string DataSchemesGet = "workflow-api.data.schemes.get";
    
    public const string DataSchemesCreate = "workflow-api.data.schemes.create";
    
    public const string DataSchemesUpdate = "workflow-api.data.schemes.update";
    
    public const string DataSchemesDelete = "workflow-api.data.schemes.delete";

    
    /// <summary>
    /// Statuses, like runtimes, declare only the get-collection and get actions.
    /// </summary>
    public const string DataStatusesGetCollection = "workflow-api.data.statuses.get-collection";

    public const string DataStatusesGet = "workflow-api.data.statuses.get";

    
    /// <summary>
    /// Processes declare get-collection, get and update, with no create or delete IDs.
    /// </summary>
    public const string DataProcessesGetCollection = "workflow-api.data.processes.get-collection";
    
    public const string DataProcessesGet = "workflow-api.data.processes.get";
    
    public const string DataProcessesUpdate = "workflow-api.data.processes.update";
    

    /// <summary>
    /// Process parameters and timers, like global parameters and schemes, declare all seven data
    /// actions.
    /// </summary>
    public const string DataProcessesParametersGetCollection = "workflow-api.data.processes.parameters.get-collection";
    
    public const string DataProcessesParametersCreateCollection = "workflow-api.data.processes.parameters.create-collection";

    public const string DataProcessesParametersDeleteCollection = "workflow-api.data.processes.parameters.delete-collection";
    
    public const string DataProcessesParametersGet = "workflow-api.data.processes.parameters.get";
    
    public const string DataProcessesParametersCreate = "workflow-api.data.processes.parameters.create";
    
    public const string DataProcessesParametersUpdate = "workflow-api.data.processes.parameters.update";
    
    public const string DataProcessesParametersDelete = "workflow-api.data.processes.parameters.delete";
    

    public const string DataProcessesTimersGetCollection = "workflow-api.data.processes.timers.get-collection";
    
    public const string DataProcessesTimersCreateCollection = "workflow-api.data.processes.timers.create-collection";

    public const string DataProcessesTimersDeleteCollection = "workflow-api.data.processes.timers.delete-collection";
    
    public const string DataProcessesTimersGet = "workflow-api.data.processes.timers.get";
    
    public const string DataProcessesTimersCreate = "workflow-api.data.processes.timers.create";
    
    public const string DataProcessesTimersUpdate = "workflow-api.data.processes.timers.update";
    
    public const string DataProcessesTimersDelete = "workflow-api.data.processes.timers.delete";
    

    /// <summary>
    /// Transitions, approvals and inbox entries declare read and delete actions only, with no
    /// create or update IDs.
    /// </summary>
    public const string DataProcessesTransitionsGetCollection = "workflow-api.data.processes.transitions.get-collection";
    
    public const string DataProcessesTransitionsDeleteCollection = "workflow-api.data.processes.transitions.delete-collection";
    
    public const string DataProcessesTransitionsGet = "workflow-api.data.processes.transitions.get";
    
    public const string DataProcessesTransitionsDelete = "workflow-api.data.processes.transitions.delete";
    

    public const string DataProcessesApprovalsGetCollection = "workflow-api.data.processes.approvals.get-collection";
    
    public const string DataProcessesApprovalsDeleteCollection = "workflow-api.data.processes.approvals.delete-collection";
    
    public const string DataProcessesApprovalsGet = "workflow-api.data.processes.approvals.get";
    
    public const string DataProcessesApprovalsDelete = "workflow-api.data.processes.approvals.delete";
    

    public const string DataProcessesInboxEntriesGetCollection = "workflow-api.data.processes.inbox-entries.get-collection";
    
    public const string DataProcessesInboxEntriesDeleteCollection = "workflow-api.data.processes.inbox-entries.delete-collection";
    
    public const string DataProcessesInboxEntriesGet = "workflow-api.data.processes.inbox-entries.get";
    
    public const string DataProcessesInboxEntriesDelete = "workflow-api.data.processes.inbox-entries.delete";
    
    
    /// <summary>
    /// Every ID from here through RpcGetInitialState starts with "workflow-api.rpc", so
    /// Operation.Map wraps each of their endpoints in the tenant validation filter.
    /// </summary>
    public const string RpcBulkCreateInstance = "workflow-api.rpc.bulk-create-instance";
    
    public const string RpcBulkGetProcessInstance = "workflow-api.rpc.bulk-get-process-instance";
    
    public const string RpcBulkGetProcessInstancesTree = "workflow-api.rpc.bulk-get-process-instances-tree";
    
    public const string RpcBulkGetAvailableCommands = "workflow-api.rpc.bulk-get-available-commands";
    
    public const string RpcBulkExecuteCommand = "workflow-api.rpc.bulk-execute-command";
    
    public const string RpcBulkUpdateSchemeIfObsolete = "workflow-api.rpc.bulk-update-scheme-if-obsolete";
    
    public const string RpcBulkDeleteInstance = "workflow-api.rpc.bulk-delete-instance";
    
    public const string RpcBulkIsProcessExists = "workflow-api.rpc.bulk-is-process-exists";
    
    
    /// <summary>
    /// Single-item RPC IDs; several have a bulk counterpart above, for example execute-command and
    /// bulk-execute-command.
    /// </summary>
    public const string RpcGetAvailableCommands = "workflow-api.rpc.get-available-commands";
    
    public const string RpcExecuteCommand = "workflow-api.rpc.execute-command";
    
    public const string RpcGetInitialCommands = "workflow-api.rpc.get-initial-commands";
    
    public const string RpcCreateInstance = "workflow-api.rpc.create-instance";

    public const string RpcDeleteInstance = "workflow-api.rpc.delete-instance";

    public const string RpcIsProcessExists = "workflow-api.rpc.is-process-exists";

    public const string RpcGetProcessInstanceTree = "workflow-api.rpc.get-process-instance-tree";

    public const string RpcGetProcessInstance = "workflow-api.rpc.get-process-instance";
    
    public const string RpcGetProcessHistory = "workflow-api.rpc.get-process-history";

    public const string RpcGetProcessHistoryCount = "workflow-api.rpc.get-process-history-count";

    public const string RpcSetProcessNewStatus = "workflow-api.rpc.set-process-new-status";
    
    public const string RpcGetProcessStatus = "workflow-api.rpc.get-process-status";

    public const string RpcDeleteAllSubprocesses = "workflow-api.rpc.delete-all-subprocesses";
    
    public const string RpcCheckAllSubprocessesCompleted = "workflow-api.rpc.check-all-subprocesses-completed";
    
    public const string RpcSetProcessParameter = "workflow-api.rpc.set-process-parameter";
    
    public const string RpcGetProcessParameter = "workflow-api.rpc.get-process-parameter";
    
    /// <summary>
    /// Each log level has a plain ID and an if-logger-exists ID, giving three pairs for debug, info
    /// and error.
    /// </summary>
    public const string RpcLogDebug = "workflow-api.rpc.log-debug";
    
    public const string RpcLogDebugIfLoggerExists = "workflow-api.rpc.log-debug-if-logger-exists";
    
    public const string RpcLogInfo = "workflow-api.rpc.log-info";
    
    public const string RpcLogInfoIfLoggerExists = "workflow-api.rpc.log-info-if-logger-exists";
    
    public const string RpcLogError = "workflow-api.rpc.log-error";
    
    public const string RpcLogErrorIfLoggerExists = "workflow-api.rpc.log-error-if-logger-exists";
    
    public const string RpcPreExecuteFromInitialActivity = "workflow-api.rpc.pre-execute-from-initial-activity";
    
    public const string RpcPreExecuteFromCurrentActivity = "workflow-api.rpc.pre-execute-from-current-activity";
    
    public const string RpcPreExecute = "workflow-api.rpc.pre-execute";
    
    public const string RpcRuntimeShutDown = "workflow-api.rpc.runtime-shut-down";
    
    public const string RpcRuntimeStart = "workflow-api.rpc.runtime-start";
    
    public const string RpcRuntimeColdStart = "workflow-api.rpc.runtime-cold-start";
    
    public const string RpcRuntimeGetRunningStatus = "workflow-api.rpc.runtime-get-running-status";

    public const string RpcGetSchemeCodes = "workflow-api.rpc.get-scheme-codes";

    public const string RpcSetSchemeIsObsolete = "workflow-api.rpc.set-scheme-is-obsolete";

    public const string RpcUpdateSchemeIfObsolete = "workflow-api.rpc.update-scheme-if-obsolete";

    public const string RpcGetProcessScheme = "workflow-api.rpc.get-process-scheme";

    public const string RpcGetAvailableStatesToSet = "workflow-api.rpc.get-available-states-to-set";

    public const string RpcGetAvailableStatesToSetBySchemeCode = "workflow-api.rpc.get-available-states-to-set-by-scheme-code";

    public const string RpcSetStateWithoutExecution = "workflow-api.rpc.set-state-without-execution";

    public const string RpcSetStateWithExecution = "workflow-api.rpc.set-state-with-execution";

    public const string RpcSetActivityWithoutExecution = "workflow-api.rpc.set-activity-without-execution";

    public const string RpcSetActivityWithExecution = "workflow-api.rpc.set-activity-with-execution";

    public const string RpcResume = "workflow-api.rpc.resume";

    public const string RpcGetCurrentStateName = "workflow-api.rpc.get-current-state-name";

    public const string RpcGetCurrentActivityName = "workflow-api.rpc.get-current-activity-name";

    public const string RpcGetCurrentState = "workflow-api.rpc.get-current-state";

    public const string RpcGetInitialState = "workflow-api.rpc.get-initial-state";
    
    /// <summary>
    /// Designer is a dotted prefix of DesignerGet, but Operation.Map matches only the rpc prefix,
    /// so neither of them gets the tenant filter.
    /// </summary>
    public const string Designer = "workflow-api.designer";

    public const string DesignerGet = "workflow-api.designer.get";
}
