/*
 * Watches workflow processes by polling the runtime and sends a process-changed notification to
 * subscribed connections whenever a process or its subprocess tree changes. OnConnectedAsync adds
 * connection ids to the group for a process id. The first connection for a process starts a
 * background loop, and the loop's cancellation source is stored in _trackList. OnDisconnectedAsync
 * stops a loop once its group is empty, and StopAsync cancels every loop. Each loop calls
 * TrackAsync once per poll interval and passes forward an UpdateState holding the last reported
 * date and the ids seen in the process tree. Group and track-list changes are made between
 * EnterLockAsync and ExitLock.
 */
using System.Collections.Concurrent;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.RealTimeTrackingPlugin.Notifiers
{
    public class MultiServerNotifier : BaseNotifier
    {
        /// <summary>
        /// LastUpdateDate is null until a first notification is sent, so the first successful poll
        /// of a process always notifies.
        /// </summary>
        private record UpdateState(
            DateTime? LastUpdateDate,
            List<Guid> LastIdsInProcessTree);

        private record UpdateStateAndNeedUpdate(
            UpdateState UpdateState,
            bool NeedUpdate);

        /// <summary>
        /// Keyed by process id, with one entry for each running polling loop; cancelling an entry's
        /// source ends that loop.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _trackList = new();

        public MultiServerNotifier(WorkflowRuntime runtime,
            RealTimeTrackingPluginSettings settings,
            Func<bool> getDisabledFn) : base(runtime, settings, getDisabledFn)
        {
        }

        public override async Task OnConnectedAsync(string processId, string connectionId)
        {
            await EnterLockAsync().ConfigureAwait(false);

            try
            {
                // Once StopAsync has cleared _isStarted, new connections are ignored and no loop
                // is started.
                if (!_isStarted)
                    return;

                // An existing group means a loop is already running, so only the connection is
                // recorded; the same id can be added more than once.
                if (_groups.TryGetValue(processId, out var connections))
                {
                    connections.Add(connectionId);
                    return;
                }

                _groups.TryAdd(processId, new List<string> {connectionId});
                // The process id string must parse as a GUID, and the same parsed value keys both
                // the loop and its _trackList entry.
                var cancelTokenSource = StartTracking(Guid.Parse(processId));
                _trackList.TryAdd(Guid.Parse(processId), cancelTokenSource);
            }
            finally
            {
                ExitLock();
            }
        }

        public override async Task OnDisconnectedAsync(string connectionId)
        {
            await EnterLockAsync().ConfigureAwait(false);
            try
            {
                // A connection may belong to several groups, and more than once to one group; every
                // entry is removed.
                var groups = _groups.Where(c => c.Value.Contains(connectionId)).ToList();

                foreach (var group in groups)
                {
                    // Remove deletes one occurrence per call, so it repeats until none is left.
                    while (group.Value.Remove(connectionId))
                    {
                    }

                    if (group.Value.Count != 0)
                        continue;

                    // The group was emptied by this disconnect, so its loop is cancelled and the
                    // group dropped; a later connection then starts a fresh loop with fresh state.
                    StopTracking(Guid.Parse(group.Key));
                    _groups.TryRemove(group.Key, out _);
                }
            }
            finally
            {
                ExitLock();
            }
        }

        public override async Task StopAsync()
        {
            await EnterLockAsync().ConfigureAwait(false);

            try
            {
                _isStarted = false;
                // Cancelling ends each loop at its next token check or during its delay; _groups
                // is not cleared here.
                foreach (var t in _trackList.Values)
                    t.Cancel();

                _trackList.Clear();
            }
            finally
            {
                ExitLock();
            }
        }

        private CancellationTokenSource StartTracking(Guid processId)
        {
            var cts = new CancellationTokenSource();

            // The task is not awaited; the loop handles its own exceptions and ends itself.
            Task.Run(() => CreateTrackingTaskAsync(processId, cts.Token));

            return cts;
        }

        private void StopTracking(Guid processId)
        {
            _trackList.TryRemove(processId, out var cts);
            cts?.Cancel();
        }

        private async Task CreateTrackingTaskAsync(Guid processId, CancellationToken token)
        {
            // The state lives only in this loop, so a restarted loop begins with a null date and
            // re-sends.
            DateTime? lastUpdateDate = null;
            var lastIdsInProcessTree = new List<Guid>();

            while (true)
            {
                try
                {
                    if (token.IsCancellationRequested)
                        break;


                    // While the disabled function returns true, no polling happens but the loop
                    // keeps waiting and keeps its state.
                    if (!_getDisabledFn.Invoke())
                    {
                        var updateState = new UpdateState(
                            lastUpdateDate, lastIdsInProcessTree);
                        var newUpdateState = await TrackAsync(processId, updateState).ConfigureAwait(false);
                        lastUpdateDate = newUpdateState.LastUpdateDate;
                        lastIdsInProcessTree = newUpdateState.LastIdsInProcessTree;
                    }

                    try
                    {
                        // Cancelling the token during the wait throws TaskCanceledException, which
                        // ends the loop.
                        await Task
                            .Delay(Convert.ToInt32(_settings.MultiServerModeProcessPollInterval.TotalMilliseconds),
                                token).ConfigureAwait(false);
                    }
                    catch (TaskCanceledException)
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    // Any other exception, including one from TrackAsync, is logged with the
                    // process and runtime ids and stops polling for this process.
                    _runtime.LogExceptionIfLoggerExists(e,
                        $"Exception during observing process in multi server notifier. ProcessId: {processId:D}. Notifier for this process will be stopped.",
                        new Dictionary<string, string>
                        {
                            {"ProcessId", processId.ToString("D")},
                            {"RuntimeId", _runtime.Id}
                        });
                    break;
                }
            }
        }


        private async Task<UpdateState> TrackAsync(Guid processId, UpdateState updateState)
        {
            var processInstance = await
                _runtime.Builder.GetProcessInstanceAsync(processId).ConfigureAwait(false);
            await _runtime.PersistenceProvider.FillSystemProcessParametersAsync(processInstance).ConfigureAwait(false);

            // The effective date is LastTransitionDate, or CreationDate if there is no transition;
            // for example, a stored 10:00 against a transition at 10:05 sends a notification and
            // stores 10:05.
            if (updateState.LastUpdateDate == null ||
                updateState.LastUpdateDate < (processInstance.LastTransitionDate ?? processInstance.CreationDate))
            {
                var newUpdateState = updateState with
                {
                    LastUpdateDate = processInstance.LastTransitionDate ?? processInstance.CreationDate
                };

                updateState = newUpdateState;

                await _runtime.PersistenceProvider.FillPersistedProcessParametersAsync(processInstance)
                    .ConfigureAwait(false);
                await SendProcessChangedAsync(processInstance).ConfigureAwait(false);
            }
            else
            {
                // Subprocesses are checked only when the root process itself shows no newer date.
                var res = await TrackSubprocessesAsync(processInstance, updateState).ConfigureAwait(false);
                if (res.NeedUpdate)
                {
                    updateState = new UpdateState(res.UpdateState.LastUpdateDate, res.UpdateState.LastIdsInProcessTree);
                    await _runtime.PersistenceProvider.FillPersistedProcessParametersAsync(processInstance)
                        .ConfigureAwait(false);
                    await SendProcessChangedAsync(processInstance).ConfigureAwait(false);
                }
            }

            return updateState;
        }

        private async Task<UpdateStateAndNeedUpdate> TrackSubprocessesAsync(ProcessInstance processInstance,
            UpdateState updateState)
        {
            var result = await _runtime.GetProcessInstancesTreeAsync(processInstance).ConfigureAwait(false);
            // Narrows the tree to this process's node, so only it and its descendants are
            // compared.
            result = result.GetNodeById(processInstance.ProcessId);

            var currentIds = result.DepthFirstTraversal().Select(ti => ti.Id).ToList();
            // Detects added or removed subprocesses: a stored [A,B] against a current [A,C] has an
            // equal count, but B is missing, so an update is reported. The stored date then
            // becomes the runtime's current time.
            if (updateState.LastIdsInProcessTree.Count != currentIds.Count ||
                updateState.LastIdsInProcessTree.Except(currentIds).Any())
            {
                var resultNewUpdateState = new UpdateState(_runtime.RuntimeDateTimeNow, currentIds);
                return new UpdateStateAndNeedUpdate(resultNewUpdateState, true);
            }

            // Walks every node, the root included; the first node with a date newer than the
            // stored one triggers the update, and the remaining nodes wait for the next poll.
            foreach (var node in result.DepthFirstTraversal())
            {
                var processInstance2 = await _runtime.Builder.GetProcessInstanceAsync(node.Id)
                    .ConfigureAwait(false);

                try
                {
                    await _runtime.PersistenceProvider.FillSystemProcessParametersAsync(processInstance2)
                        .ConfigureAwait(false);
                }
                catch (ProcessNotFoundException)
                {
                    continue;
                }

                if (updateState.LastUpdateDate == null ||
                    updateState.LastUpdateDate < (processInstance2.LastTransitionDate ??
                                                  processInstance2.CreationDate))
                {
                    var resultNewUpdateState = updateState with
                    {
                        LastUpdateDate = processInstance2.LastTransitionDate ?? processInstance2.CreationDate
                    };

                    return new UpdateStateAndNeedUpdate(resultNewUpdateState, true);
                }
            }

            // Nothing changed, so the incoming state is returned as it was.
            return new UpdateStateAndNeedUpdate(updateState, false);
        }
    }
}
