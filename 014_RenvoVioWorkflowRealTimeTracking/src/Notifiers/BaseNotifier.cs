/*
 * Pushes live process-state updates to SignalR client groups keyed by process id. Subclasses keep
 * the shared group map and guard their work with the single-slot lock. SendProcessChangedAsync
 * notifies the changed process's own group and, for a subprocess, its root's and parent's groups
 * too. Nothing is sent until SetHubContext supplies a hub context.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;
using RenvoVio.Workflow.Core.Designer;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.RealTimeTrackingPlugin.Hubs;

namespace RenvoVio.Workflow.RealTimeTrackingPlugin.Notifiers;

public abstract class BaseNotifier
{
    /// <summary>
    /// This is not readonly because SetHubContext assigns it after construction; while it is null,
    /// every broadcast returns without sending.
    /// </summary>
    private IHubContext<WorkflowEngineHub> _hubContext;
    /// <summary>
    /// With an initial and maximum count of one, EnterLockAsync and ExitLock act as a
    /// mutual-exclusion lock that can be awaited.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    /// <summary>
    /// Keys are process ids as strings, and a broadcast is made only for a key that is present.
    /// </summary>
    protected readonly ConcurrentDictionary<string, List<string>> _groups = new();

    protected readonly WorkflowRuntime _runtime;
    protected bool _isStarted;
    protected readonly RealTimeTrackingPluginSettings _settings;
    protected readonly Func<bool> _getDisabledFn;

    protected BaseNotifier(WorkflowRuntime runtime, RealTimeTrackingPluginSettings settings, Func<bool> getDisabledFn)
    {
        _runtime = runtime;
        _settings = settings;
        _getDisabledFn = getDisabledFn;
    }

    public void SetHubContext(IHubContext<WorkflowEngineHub> hubContext)
    {
        _hubContext = hubContext;
    }

    public async Task StartAsync()
    {
        await EnterLockAsync().ConfigureAwait(false);
        try
        {
            _isStarted = true;
        }
        finally
        {
            ExitLock();
        }
    }

    public abstract Task OnConnectedAsync(string processId, string connectionId);

    public abstract Task OnDisconnectedAsync(string connectionId);

    public abstract Task StopAsync();

    protected async Task EnterLockAsync()
    {
        await _semaphore.WaitAsync().ConfigureAwait(false);
    }

    protected void ExitLock()
    {
        _semaphore.Release();
    }

    /// <summary>
    /// For a subprocess whose parent is also the root, the own and root groups are notified. A
    /// deeper subprocess also notifies its parent, and each group without a key is skipped.
    /// </summary>
    protected async Task SendProcessChangedAsync(ProcessInstance processInstance)
    {
        var mainProcessId = processInstance.ProcessId.ToString();
        if (_groups.ContainsKey(mainProcessId))
        {
            await SendProcessStatusChangedForProcessAsync(mainProcessId, processInstance).ConfigureAwait(false);
        }

        if (!processInstance.IsSubprocess)
        {
            return;
        }

        var rootProcessId = processInstance.RootProcessId.ToString();
        if (_groups.ContainsKey(rootProcessId))
        {
            await SendProcessStatusChangedForProcessAsync(rootProcessId, processInstance.RootProcessId).ConfigureAwait(false);
        }

        var parentProcessId = processInstance.ParentProcessId?.ToString();
        // Skipping the parent when it equals the root keeps that group from getting the message
        // twice.
        if (processInstance.ParentProcessId != processInstance.RootProcessId && parentProcessId != null && _groups.ContainsKey(parentProcessId))
        {
            await SendProcessStatusChangedForProcessAsync(parentProcessId, processInstance.ParentProcessId.Value).ConfigureAwait(false);
        }
    }

    private async Task SendProcessStatusChangedForProcessAsync(string groupId, Guid processId)
    {
        //we should not minimize, because we need to generate the whole tree
        var processInstance = await _runtime.GetProcessInstanceAndFillProcessParametersAsync(processId).ConfigureAwait(false);
        await SendProcessStatusChangedForProcessAsync(groupId, processInstance).ConfigureAwait(false);
    }

    private async Task SendProcessStatusChangedForProcessAsync(string groupId, ProcessInstance processInstance)
    {
        // Reading the field once stops a concurrent SetHubContext from changing the context
        // between the null check and the send.
        var localHubContext = _hubContext;
        if (localHubContext == null)
        {
            return;
        }

        var displayedState = await ProcessDisplayedStateGenerator.GenerateAsync(_runtime, processInstance).ConfigureAwait(false);
        await localHubContext.Clients.Group(groupId).SendAsync("ProcessChanged", displayedState.GetSerializedValue()).ConfigureAwait(false);
    }
}
