/*
 * Holds one replaceable notifier together with the SignalR hub context, and hands that context to
 * each notifier as it is set. Hub connect and disconnect events, and start and stop calls, are
 * forwarded to the current notifier. Connect, disconnect and start throw unless a notifier has
 * been set, so SetNotifier must run before StartAsync and before any client joins. Stop does
 * nothing when no notifier is set.
 */
using Microsoft.AspNetCore.SignalR;
using RenvoVio.Workflow.RealTimeTrackingPlugin.Hubs;

namespace RenvoVio.Workflow.RealTimeTrackingPlugin.Notifiers
{
    public class NotifierService
    {
        private readonly IHubContext<WorkflowEngineHub> _hubContext;
        
        private BaseNotifier _notifier;

        public NotifierService(IHubContext<WorkflowEngineHub> hubContext)
        {
            _hubContext = hubContext;
        }

        public bool IsNotifierSet => _notifier != null;
        public BaseNotifier Notifier => _notifier;
        
        public void SetNotifier(BaseNotifier notifier)
        {
            _notifier = notifier;
            _notifier.SetHubContext(_hubContext);
        }
        
        /// <summary>
        /// After clearing, connect, disconnect and start calls throw until SetNotifier is called
        /// again; the cleared notifier is not stopped here.
        /// </summary>
        public void ClearNotifier()
        {
            _notifier = null;
        }
        
        public async Task OnConnectedAsync(string processId, string connectionId)
        {
            CheckInstances();
            await _notifier.OnConnectedAsync(processId, connectionId).ConfigureAwait(false);
        }
        
        public async Task OnDisconnectedAsync(string connectionId)
        {
            CheckInstances();
            await _notifier.OnDisconnectedAsync(connectionId).ConfigureAwait(false);
        }
        
        public async Task StartAsync()
        {
            CheckInstances();
            await _notifier.StartAsync().ConfigureAwait(false);
        }
        
        /// <summary>
        /// Unlike the other forwarding methods, this one tolerates a missing notifier, so shutdown
        /// works even if no notifier was ever set.
        /// </summary>
        public async Task StopAsync()
        {
            if (_notifier != null)
            {
                await _notifier.StopAsync().ConfigureAwait(false);
            }
        }
        
        /// <summary>
        /// The hub context is checked first, so a missing SignalR registration is reported before a
        /// missing notifier; both raise a plain Exception.
        /// </summary>
        private void CheckInstances()
        {
            if (_hubContext == null)
            {
                throw new Exception(
                    "Connect SignalR with MapRealTimeTracking and AddRealTimeTracking methods");
            }
            
            if (_notifier == null)
            {
                throw new Exception("Set up notifier with SetNotifier method");
            }
        }
    }
}
