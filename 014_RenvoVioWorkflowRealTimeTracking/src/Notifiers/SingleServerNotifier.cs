/*
 * Keeps an in-memory map from process id to the connections watching it, and listens to runtime
 * events only while anyone is watching. Joining records the connection and attaches the runtime
 * handlers. Disconnecting removes the connection from every group, deletes groups left empty, and
 * detaches the handlers once no group remains. Each handler reloads the process with its
 * parameters and pushes it when the process, its root or its parent is watched. Membership changes
 * run under the base lock and are ignored unless the notifier is started.
 */
using System.Collections.Concurrent;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.RealTimeTrackingPlugin.Hubs;

namespace RenvoVio.Workflow.RealTimeTrackingPlugin.Notifiers
{
    public class SingleServerNotifier : BaseNotifier
    {
        /// <summary>
        /// True while both runtime handlers are attached; it keeps repeated joins from subscribing
        /// twice, which would push every change twice.
        /// </summary>
        bool _isTracking;
        
        public SingleServerNotifier(WorkflowRuntime runtime, RealTimeTrackingPluginSettings settings,
            Func<bool> getDisabledFn) : base(runtime, settings, getDisabledFn)
        {
        }
        
        public override async Task OnConnectedAsync(string processId, string connectionId)
        {
            // When disabled, the connection is not recorded here, even though the hub still adds
            // it to the SignalR group afterwards.
            if (_getDisabledFn())
            {
                return;
            }
            
            await EnterLockAsync().ConfigureAwait(false);
            
            try
            {
                // Joins before start or after StopAsync are dropped, so those connections never
                // cause tracking to begin.
                if (!_isStarted)
                {
                    return;
                }
                
                if (_groups.TryGetValue(processId, out var connections))
                {
                    // A connection that joins the same process twice is listed twice; the
                    // RemoveAll on disconnect removes both copies.
                    connections.Add(connectionId);
                }
                else
                {
                    _groups.TryAdd(processId, new List<string> { connectionId });
                }
                
                StartTracking();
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
                // ToList takes a snapshot because groups are removed inside the loop. Example: A
                // watches P1 and P2, and B watches P1; after A disconnects, P1 keeps [B] and P2 is
                // removed.
                foreach (var pair in _groups.Where(c => c.Value.Contains(connectionId)).ToList())
                {
                    pair.Value.RemoveAll(c => c == connectionId);

                    if (pair.Value.Count == 0)
                    {
                        _groups.TryRemove(pair.Key, out _);
                    }
                }

                // Tracking stops only when no process is watched by anyone.
                if (_groups.IsEmpty)
                {
                    StopTracking();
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
                // Clearing the flag blocks later joins and re-tracking. Existing group entries are
                // kept.
                _isStarted = false;
                StopTracking();
            }
            finally
            {
                ExitLock();
            }
        }
        
        private void StartTracking()
        {
            if (!_isStarted)
            {
                return;
            }
            
            if (_isTracking)
            {
                return;
            }

            _isTracking = true;
            _runtime.OnProcessActivityChangedAsync += OnProcessActivityChangedAsync;
            _runtime.OnProcessStatusChangedAsync += OnProcessStatusChangedAsync;
        }
        
        private void StopTracking()
        {
            if (!_isTracking)
            {
                return;
            }
            
            _isTracking = false;
            _runtime.OnProcessActivityChangedAsync -= OnProcessActivityChangedAsync;
            _runtime.OnProcessStatusChangedAsync -= OnProcessStatusChangedAsync;
        }

        private async Task OnProcessActivityChangedAsync(object sender,
            ProcessActivityChangedEventArgs args,
            CancellationToken token)
        {
            try
            {
                // A subprocess whose executed activity is final is skipped here. The status
                // handler below pushes subprocess updates only when the status becomes Finalized.
                if (args.ProcessInstance.IsSubprocess && args.ProcessInstance.ExecutedActivity is { IsFinal: true })
                {
                    return;
                }
                
                if (_getDisabledFn() || !IsSubscribed(args.ProcessInstance))
                {
                    return;
                }
                
                // The instance is reloaded by id with its parameters filled, rather than sending
                // the instance carried by the event.
                var processInstance = await _runtime
                    .GetProcessInstanceAndFillProcessParametersAsync(args.ProcessId).ConfigureAwait(false);
                await SendProcessChangedAsync(processInstance).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so a failed push does not reach the
                // runtime code that raised the event.
                _runtime.LogExceptionIfLoggerExists(ex,
                    $"Exception during observing process in single server notifier. ProcessId: ${args.ProcessId:D}.",
                    new Dictionary<string, string> { { "ProcessId", args.ProcessId.ToString("D") } });
            }
        }
        
        private async Task OnProcessStatusChangedAsync(object sender,
            ProcessStatusChangedEventArgs args,
            CancellationToken token)
        {
            try
            {
                // This handler reacts only to subprocesses entering Finalized; all other status
                // changes are ignored.
                if (!args.ProcessInstance.IsSubprocess || args.NewStatus != ProcessStatus.Finalized)
                {
                    return;
                }
                
                if (_getDisabledFn() || !IsSubscribed(args.ProcessInstance))
                {
                    return;
                }
                
                var processInstance = await _runtime
                    .GetProcessInstanceAndFillProcessParametersAsync(args.ProcessId).ConfigureAwait(false);
                await SendProcessChangedAsync(processInstance).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _runtime.LogExceptionIfLoggerExists(ex,
                    $"Exception during observing process in single server notifier. ProcessId: ${args.ProcessId:D}.",
                    new Dictionary<string, string> { { "ProcessId", args.ProcessId.ToString("D") } });
            }
        }

        /// <summary>
        /// Ids are matched by their default ToString text, so the id a client joins with must be
        /// written the same way. Example: a subprocess S with parent P and root R is pushed to
        /// anyone watching S, P or R.
        /// </summary>
        private bool IsSubscribed(Core.Model.ProcessInstance processInstance)
        {
            var processIdExists = _groups.ContainsKey(processInstance.ProcessId.ToString());
            var rootIdExists = _groups.ContainsKey(processInstance.RootProcessId.ToString());
            var parentIdExists = processInstance.ParentProcessId != null &&
                                 _groups.ContainsKey(processInstance.ParentProcessId.Value.ToString());
            
            var result = processIdExists || rootIdExists || parentIdExists;
            return result;
        }
    }
}
