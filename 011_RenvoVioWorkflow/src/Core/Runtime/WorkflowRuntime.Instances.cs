using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime.Shutdown;
using RenvoVio.Workflow.Core.Subprocess;
using RenvoVio.Workflow.Core.Utils;
using PredefinedActionsApi = RenvoVio.Workflow.Core.PredefinedActions.PredefinedActions;

namespace RenvoVio.Workflow.Core.Runtime
{
    public sealed partial class WorkflowRuntime
    {
        #region Creation

        /// <summary>
        /// Creates a process instance on the current scheme with the code and runs its initial
        /// activity with no initial parameters.
        /// </summary>
        public Task CreateInstanceAsync(string schemeCode, Guid processId, CancellationToken token = default)
        {
            return CreateInstanceAsync(new CreateInstanceParams(schemeCode, processId), token);
        }

        /// <summary>
        /// Creates a process instance on the current scheme of the code for the tenant, stores it
        /// with the Initialized status and runs its initial activity and the automatic transitions
        /// from it. Initial parameters listed in Persist are stored; the others are only given to
        /// this first execution. A calendar name replaces the calendar of the scheme.
        /// </summary>
        public async Task CreateInstanceAsync(CreateInstanceParams createInstanceParams, CancellationToken token = default)
        {
            if (createInstanceParams == null)
                throw new ArgumentNullException(nameof(createInstanceParams));

            using var shutdownWatcher = new ShutdownWatcher(ShutdownManager);

            var processInstance = await Builder
                .CreateNewProcessAsync(createInstanceParams.ProcessId, createInstanceParams.SchemeCode, createInstanceParams.TenantId)
                .ConfigureAwait(false);

            // Set before the process record is written, so the calendar is stored with it.
            if (!string.IsNullOrEmpty(createInstanceParams.CalendarName))
            {
                processInstance.CalendarName = createInstanceParams.CalendarName;
            }

            processInstance.IdentityId = createInstanceParams.IdentityId;
            processInstance.ImpersonatedIdentityId = createInstanceParams.ImpersonatedIdentityId;

            await ProcessExecutor.InitCreatedProcessAsync(
                    createInstanceParams.IdentityId,
                    createInstanceParams.ImpersonatedIdentityId,
                    processInstance,
                    createInstanceParams.InitialProcessParameters,
                    token,
                    persist: createInstanceParams.Persist)
                .ConfigureAwait(false);

            LogDebugIfLoggerExists("The process was created", new Dictionary<string, string>
            {
                {"ProcessId", processInstance.ProcessId.ToString("D")},
                {"SchemeCode", processInstance.SchemeCode},
                {"TenantId", processInstance.TenantId}
            });
        }

        #endregion

        #region Reading

        /// <summary>
        /// True when the process is stored.
        /// </summary>
        public Task<bool> IsProcessExistsAsync(Guid processId)
        {
            return PersistenceProvider.IsProcessExistsAsync(processId);
        }

        /// <summary>
        /// The instance of the process with its scheme, its system and its persisted parameters;
        /// throws ProcessNotFoundException when the process does not exist.
        /// </summary>
        public async Task<ProcessInstance> GetProcessInstanceAndFillProcessParametersAsync(Guid processId)
        {
            var processInstance = await Builder.GetProcessInstanceAsync(processId).ConfigureAwait(false);
            await PersistenceProvider.FillProcessParametersAsync(processInstance).ConfigureAwait(false);
            return processInstance;
        }

        /// <summary>
        /// The stored status of the process; Unknown when the process has no status record.
        /// </summary>
        public async Task<ProcessStatus> GetProcessStatusAsync(Guid processId)
        {
            try
            {
                return await PersistenceProvider.GetInstanceStatusAsync(processId).ConfigureAwait(false);
            }
            catch (Fault.StatusNotDefinedException)
            {
                return ProcessStatus.Unknown;
            }
        }

        /// <summary>
        /// The built scheme the process runs on.
        /// </summary>
        public async Task<ProcessDefinition> GetProcessSchemeAsync(Guid processId)
        {
            var processInstance = await Builder.GetProcessInstanceAsync(processId).ConfigureAwait(false);
            return processInstance.ProcessScheme;
        }

        /// <summary>
        /// Name of the activity the process stands in.
        /// </summary>
        public async Task<string> GetCurrentActivityNameAsync(Guid processId)
        {
            var processInstance = await Builder.GetProcessInstanceAsync(processId).ConfigureAwait(false);
            await PersistenceProvider.FillSystemProcessParametersAsync(processInstance).ConfigureAwait(false);
            return processInstance.CurrentActivityName;
        }

        /// <summary>
        /// Codes of the designer schemes that are not tenant specific with any of the tags; all of
        /// them when tags is null or empty.
        /// </summary>
        public Task<List<string>> GetSchemeCodesAsync(List<string> tags)
        {
            return GetSchemeCodesAsync(null, tags);
        }

        /// <summary>
        /// Codes of the designer schemes of the tenant.
        /// </summary>
        public Task<List<string>> GetSchemeCodesAsync(string tenantId)
        {
            return GetSchemeCodesAsync(tenantId, null);
        }

        /// <summary>
        /// Codes of the designer schemes of the tenant with any of the tags; all of them when tags
        /// is null or empty.
        /// </summary>
        public async Task<List<string>> GetSchemeCodesAsync(string tenantId, List<string> tags)
        {
            if (tags == null || !tags.Any())
            {
                return await PersistenceProvider.GetSchemeCodesAsync(tenantId).ConfigureAwait(false);
            }

            return await Builder.SearchSchemesByTagsAsync(tenantId, tags).ConfigureAwait(false);
        }

        /// <summary>
        /// The transition history of the process in transition time order, one page when paging
        /// is given.
        /// </summary>
        public Task<List<ProcessHistoryItem>> GetProcessHistoryAsync(Guid processId, Paging paging = null)
        {
            return PersistenceProvider.GetProcessHistoryAsync(processId, paging);
        }

        /// <summary>
        /// Number of transition history records of the process.
        /// </summary>
        public Task<int> GetProcessHistoryCountAsync(Guid processId)
        {
            return PersistenceProvider.GetProcessHistoryCountAsync(processId);
        }

        #endregion

        #region Subprocesses

        /// <summary>
        /// The tree of the root process of the process with the id, returned as its root node.
        /// </summary>
        public async Task<ProcessInstancesTree> GetProcessInstancesTreeAsync(Guid processId, CancellationToken token = default)
        {
            token.ThrowIfCancellationRequested();

            var processInstance = await Builder.GetProcessInstanceAsync(processId).ConfigureAwait(false);
            await PersistenceProvider.FillSystemProcessParametersAsync(processInstance).ConfigureAwait(false);
            return await GetProcessInstancesTreeAsync(processInstance, token).ConfigureAwait(false);
        }

        /// <summary>
        /// The tree of the root process of the instance and of all subprocesses under it, read
        /// from persistence and returned as its root node; find the instance itself with
        /// GetNodeById. The root node is named after the root scheme code. A subprocess whose
        /// parent is not stored is left out.
        /// </summary>
        public async Task<ProcessInstancesTree> GetProcessInstancesTreeAsync(ProcessInstance processInstance, CancellationToken token = default)
        {
            if (processInstance == null)
                throw new ArgumentNullException(nameof(processInstance));

            token.ThrowIfCancellationRequested();

            var rootProcessId = processInstance.RootProcessId;
            var rootName = processInstance.ProcessId == rootProcessId
                ? processInstance.SchemeCode
                : processInstance.ProcessScheme?.RootSchemeCode ?? processInstance.SchemeCode;

            var items = await PersistenceProvider.GetProcessInstanceTreeAsync(rootProcessId).ConfigureAwait(false);

            var root = new ProcessInstancesTree(rootProcessId, rootName, null);

            var childrenByParent = (items ?? new List<IProcessInstanceTreeItem>())
                .Where(i => i.Id != rootProcessId && i.ParentProcessId.HasValue)
                .GroupBy(i => i.ParentProcessId.Value)
                .ToDictionary(g => g.Key, g => g.ToList());

            // Built level by level from the root; the visited set guards against a cycle in bad data.
            var visited = new HashSet<Guid> {rootProcessId};
            var queue = new Queue<ProcessInstancesTree>();
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                var node = queue.Dequeue();
                if (!childrenByParent.TryGetValue(node.Id, out var children))
                    continue;

                foreach (var child in children)
                {
                    if (!visited.Add(child.Id))
                        continue;

                    var childNode = new ProcessInstancesTree(child.Id, child.SubprocessName, child.StartingTransition);
                    node.AddChild(childNode);
                    queue.Enqueue(childNode);
                }
            }

            return root;
        }

        /// <summary>
        /// True when the process has no subprocess left.
        /// </summary>
        public Task<bool> CheckAllSubprocessesCompletedAsync(ProcessInstance processInstance)
        {
            return PredefinedActionsApi.CheckAllSubprocessesCompletedAsync(processInstance, this);
        }

        /// <summary>
        /// True when the executed transition starts from the current activity and the process has
        /// no subprocess left.
        /// </summary>
        public Task<bool> CheckAllSubprocessesAndParentProcessCompletedAsync(ProcessInstance processInstance)
        {
            return PredefinedActionsApi.CheckAllSubprocessesAndParentProcessCompletedAsync(processInstance, this);
        }

        /// <summary>
        /// Deletes the direct subprocesses of the process, each with its own subprocesses, and
        /// returns how many direct subprocesses were deleted.
        /// </summary>
        public Task<int> DeleteAllSubprocessesAsync(ProcessInstance processInstance)
        {
            return PredefinedActionsApi.DeleteAllSubprocessesAsync(processInstance, this);
        }

        /// <summary>
        /// Deletes the processes with the ids and all their subprocesses from persistence, and
        /// removes their nodes from the tree.
        /// </summary>
        public async Task DropProcessesAsync(List<Guid> processIds, ProcessInstancesTree processInstancesTree)
        {
            if (processIds == null || !processIds.Any())
                return;

            var idsToDelete = new List<Guid>();
            var nodesToDetach = new List<ProcessInstancesTree>();

            foreach (var processId in processIds)
            {
                var node = processInstancesTree?.GetNodeById(processId, true);
                if (node == null)
                {
                    idsToDelete.Add(processId);
                    continue;
                }

                idsToDelete.Add(node.Id);
                idsToDelete.AddRange(node.GetAllChildrenIds());
                nodesToDetach.Add(node);
            }

            var distinctIds = idsToDelete.Distinct().ToArray();
            await PersistenceProvider.DeleteProcessAsync(distinctIds).ConfigureAwait(false);

            foreach (var node in nodesToDetach)
            {
                node.Parent?.RemoveChild(node);
            }

            foreach (var processId in distinctIds)
            {
                LogDebugIfLoggerExists("The process was deleted", new Dictionary<string, string>
                {
                    {"ProcessId", processId.ToString("D")}
                });
            }
        }

        #endregion

        #region Deletion

        /// <summary>
        /// Deletes the process and all its subprocesses; a process that does not exist is ignored.
        /// </summary>
        public async Task DeleteInstanceAsync(Guid processId)
        {
            using var shutdownWatcher = new ShutdownWatcher(ShutdownManager);

            if (!await PersistenceProvider.IsProcessExistsAsync(processId).ConfigureAwait(false))
                return;

            var processInstance = await Builder.GetProcessInstanceAsync(processId).ConfigureAwait(false);
            await PersistenceProvider.FillSystemProcessParametersAsync(processInstance).ConfigureAwait(false);

            await DeleteInstanceWithSubprocessesAsync(processInstance).ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes the process being restored and all its subprocesses. Unlike DeleteInstanceAsync
        /// it takes no operation slot: restoring runs in the service runner, which shutdown stops
        /// on its own after the API calls, so a restore must finish while shutdown is waiting.
        /// </summary>
        internal Task DeleteInstanceDuringRestoreAsync(ProcessInstance processInstance)
        {
            if (processInstance == null)
                throw new ArgumentNullException(nameof(processInstance));

            return DeleteInstanceWithSubprocessesAsync(processInstance);
        }

        private async Task DeleteInstanceWithSubprocessesAsync(ProcessInstance processInstance)
        {
            var processInstancesTree = await GetProcessInstancesTreeAsync(processInstance).ConfigureAwait(false);
            await DropProcessesAsync(new List<Guid> {processInstance.ProcessId}, processInstancesTree).ConfigureAwait(false);
        }

        #endregion

        #region Schemes

        /// <summary>
        /// Marks the stored process schemes of the code, and the subprocess schemes under them, as
        /// obsolete; their processes move to a new version of the scheme through
        /// UpdateSchemeIfObsoleteAsync.
        /// </summary>
        public async Task SetSchemeIsObsoleteAsync(string schemeCode, string tenantId = null)
        {
            using var shutdownWatcher = new ShutdownWatcher(ShutdownManager);
            await Builder.SetSchemeIsObsoleteAsync(schemeCode, tenantId).ConfigureAwait(false);
        }

        /// <summary>
        /// Moves the process to the current version of its scheme when its scheme is obsolete.
        /// See UpdateSchemeIfObsoleteAsync(ProcessInstance, bool).
        /// </summary>
        public async Task UpdateSchemeIfObsoleteAsync(Guid processId, bool ignoreAutoSchemeUpdate = false)
        {
            var processInstance = await Builder.GetProcessInstanceAsync(processId).ConfigureAwait(false);
            await UpdateSchemeIfObsoleteAsync(processInstance, ignoreAutoSchemeUpdate).ConfigureAwait(false);
        }

        /// <summary>
        /// Moves the process to the current version of its scheme when its scheme is obsolete and
        /// its current activity allows an automatic scheme update (IsAutoSchemeUpdate), or always
        /// when ignoreAutoSchemeUpdate is true. A subprocess moves to the subprocess scheme cut from
        /// the current version of its root scheme. Returns the instance on the new scheme with its
        /// parameters filled, or the given instance when nothing changed. The current activity must
        /// exist in the new scheme, otherwise ActivityNotFoundException is thrown and the process
        /// stays on its scheme.
        /// </summary>
        public async Task<ProcessInstance> UpdateSchemeIfObsoleteAsync(ProcessInstance processInstance, bool ignoreAutoSchemeUpdate = false)
        {
            if (processInstance == null)
                throw new ArgumentNullException(nameof(processInstance));

            if (!processInstance.IsSchemeObsolete)
                return processInstance;

            using var shutdownWatcher = new ShutdownWatcher(ShutdownManager);

            if (string.IsNullOrEmpty(processInstance.CurrentActivityName))
            {
                await PersistenceProvider.FillSystemProcessParametersAsync(processInstance).ConfigureAwait(false);
            }

            var currentActivityName = processInstance.CurrentActivityName;
            if (string.IsNullOrEmpty(currentActivityName))
                return processInstance;

            if (!ignoreAutoSchemeUpdate && !processInstance.CurrentActivity.IsAutoSchemeUpdate)
                return processInstance;

            var newScheme = await GetCurrentSchemeVersionAsync(processInstance).ConfigureAwait(false);
            if (newScheme == null || newScheme.Id == processInstance.SchemeId)
                return processInstance;

            // Throws ActivityNotFoundException before anything is written.
            newScheme.FindActivity(currentActivityName);

            var rebound = ProcessInstance.Create(this, newScheme.Id, processInstance.ProcessId, newScheme, newScheme.IsObsolete, processInstance.TenantId);
            rebound.RootProcessId = processInstance.RootProcessId;
            rebound.ParentProcessId = processInstance.ParentProcessId;
            rebound.SubprocessName = processInstance.SubprocessName;
            rebound.CalendarName = processInstance.CalendarName;
            rebound.CreationDate = processInstance.CreationDate;

            await PersistenceProvider.BindProcessToNewSchemeAsync(rebound).ConfigureAwait(false);

            LogDebugIfLoggerExists("The process was moved to a new version of its scheme", new Dictionary<string, string>
            {
                {"ProcessId", processInstance.ProcessId.ToString("D")},
                {"OldSchemeId", processInstance.SchemeId.ToString("D")},
                {"NewSchemeId", newScheme.Id.ToString("D")}
            });

            // Reloaded, so the caller gets the instance exactly as it is stored now.
            var updated = await GetProcessInstanceAndFillProcessParametersAsync(processInstance.ProcessId).ConfigureAwait(false);

            await OnSchemaWasChangedAsync.InvokeSerialAsync(this, new SchemaWasChangedEventArgs(processInstance.ProcessId), CancellationToken.None)
                .ConfigureAwait(false);

            return updated;
        }

        /// <summary>
        /// The current version of the scheme of the process: the newest non-obsolete scheme of its
        /// code (generated when none is stored), or, for a subprocess, the subprocess scheme of its
        /// starting transition in the newest version of its root scheme.
        /// </summary>
        private async Task<ProcessDefinition> GetCurrentSchemeVersionAsync(ProcessInstance processInstance)
        {
            var scheme = processInstance.ProcessScheme;
            if (!scheme.IsSubprocessScheme)
            {
                return await Builder.GetProcessSchemeAsync(scheme.Name, processInstance.TenantId).ConfigureAwait(false);
            }

            var rootScheme = await Builder.GetProcessSchemeAsync(scheme.RootSchemeCode, processInstance.TenantId).ConfigureAwait(false);
            // Throws TransitionNotFoundException when the new root scheme no longer starts this subprocess.
            var startingTransition = rootScheme.FindTransition(scheme.StartingTransition);
            return await Builder.CreateNewSubprocessSchemeAsync(rootScheme, startingTransition).ConfigureAwait(false);
        }

        #endregion

        #region Parameters

        /// <summary>
        /// Sets one persisted parameter of the process and stores it at once, while the process is
        /// held in the Running status; afterwards the process is Idled or Finalized according to
        /// its current activity.
        /// </summary>
        public async Task SetSinglePersistentProcessParameterAsync(Guid processId, string parameterName, object parameterValue)
        {
            if (string.IsNullOrEmpty(parameterName))
                throw new ArgumentException("Can't be null or empty", nameof(parameterName));

            using var shutdownWatcher = new ShutdownWatcher(ShutdownManager);

            var processInstance = await Builder.GetProcessInstanceAsync(processId).ConfigureAwait(false);

            await SetProcessNewStatusAsync(processInstance, ProcessStatus.Running).ConfigureAwait(false);

            try
            {
                await PersistenceProvider.FillPersistedProcessParameterAsync(processInstance, parameterName).ConfigureAwait(false);
                await PersistenceProvider.FillSystemProcessParametersAsync(processInstance).ConfigureAwait(false);

                await processInstance.SetParameterAsync(parameterName, parameterValue, ParameterPurpose.Persistence).ConfigureAwait(false);

                await PersistenceProvider.SavePersistenceParameterAsync(processInstance, parameterName).ConfigureAwait(false);
            }
            finally
            {
                // The activity is read again when loading failed before the system parameters.
                if (string.IsNullOrEmpty(processInstance.CurrentActivityName))
                {
                    await PersistenceProvider.FillSystemProcessParametersAsync(processInstance).ConfigureAwait(false);
                }

                await SetIdledOrFinalizedStatusAsync(processInstance, processInstance.CurrentActivity).ConfigureAwait(false);
            }
        }

        #endregion
    }
}
