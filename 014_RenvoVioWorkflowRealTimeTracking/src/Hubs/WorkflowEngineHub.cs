/*
 * SignalR hub that lets a client watch one workflow process. Joining registers the connection with
 * the notifier service and then adds it to a SignalR group named by the process id. On disconnect,
 * the notifier drops the connection before the base hub cleanup runs.
 */
using Microsoft.AspNetCore.SignalR;
using RenvoVio.Workflow.RealTimeTrackingPlugin.Notifiers;

namespace RenvoVio.Workflow.RealTimeTrackingPlugin.Hubs
{
    public class WorkflowEngineHub : Hub
    {
        private readonly NotifierService _notifierService;
        
        public WorkflowEngineHub(NotifierService notifierService)
        {
            _notifierService = notifierService;
        }

        public override async Task OnDisconnectedAsync(Exception exception)
        {
            await _notifierService.OnDisconnectedAsync(Context.ConnectionId).ConfigureAwait(false);
            await base.OnDisconnectedAsync(exception).ConfigureAwait(false);
        }
        
        public async Task JoinTracking(string processId)
        {
            // The notifier is called first. If no notifier has been set, it throws, and the
            // connection is never added to the group.
            await _notifierService.OnConnectedAsync(processId, Context.ConnectionId).ConfigureAwait(false);
            await Groups.AddToGroupAsync(Context.ConnectionId, processId).ConfigureAwait(false);
        }
    }
}
