/*
 * Ties the workflow runtime's lifecycle to the shared NotifierService. When the plugin is added,
 * it subscribes to runtime start and shutdown. On a start that is not cold, it installs a notifier
 * that matches the runner's multi-server support and starts it. On shutdown, it stops that
 * notifier and clears it.
 */
using Microsoft.Extensions.DependencyInjection;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Plugins;
using RenvoVio.Workflow.RealTimeTrackingPlugin.Hubs;
using RenvoVio.Workflow.RealTimeTrackingPlugin.Notifiers;

namespace RenvoVio.Workflow.RealTimeTrackingPlugin;

public class RealTimeTrackingPlugin : IWorkflowPlugin
{
    private readonly NotifierService _notifierService;
    private readonly RealTimeTrackingPluginSettings _settings;
    /// <summary>
    /// This flag stops the same handlers from being subscribed twice, since OnPluginAdd throws on a
    /// second call.
    /// </summary>
    private bool _isAdded = false;

    public string Name => "RealTimeTrackingPlugin";
    public bool Disabled { get; set; }

    public RealTimeTrackingPlugin(NotifierService notifierService) : this(notifierService,
        new RealTimeTrackingPluginSettings())
    {
    }
    
    public Dictionary<string, string> PluginSettings { get; } = new();

    public RealTimeTrackingPlugin(NotifierService notifierService, RealTimeTrackingPluginSettings settings)
    {
        _notifierService = notifierService;
        _settings = settings;
    }

    public RealTimeTrackingPlugin(IServiceProvider serviceProvider) : this(serviceProvider,
        new RealTimeTrackingPluginSettings())
    {
    }
    
    public RealTimeTrackingPlugin(IServiceProvider serviceProvider, RealTimeTrackingPluginSettings settings)
    {
        // GetService returns null when the service is not registered, and that case becomes an
        // exception naming the registration methods.
        _notifierService = serviceProvider.GetService<NotifierService>();
        if (_notifierService == null)
        {
            throw new Exception("Connect SignalR with MapRealTimeTracking and AddRealTimeTracking methods");
        }

        _settings = settings;
    }

    public void OnPluginAdd(WorkflowRuntime runtime, List<string> schemes = null)
    {
        if (_isAdded)
        {
            throw new Exception("Plugin already added");
        }

        _isAdded = true;
        runtime.OnRuntimeStartAsync += OnRuntimeStartAsync;
        runtime.OnRuntimeShutdownAsync += OnRuntimeShutdownAsync;
    }

    public Task OnRuntimeStartAsync(WorkflowRuntime runtime)
    {
        return Task.CompletedTask;
    }

    private async Task OnRuntimeStartAsync(object sender, RuntimeStartEventArgs e, CancellationToken token)
    {
        // A cold start returns without creating a notifier.
        if (e.IsColdStart)
        {
            return;
        }

        if (sender is not WorkflowRuntime runtime)
        {
            throw new Exception("Invalid sender type"); //should never happen
        }

        if (runtime.WorkflowServiceRunner.IsSupportsMultiServer)
        {
            // The lambda reads Disabled each time it is invoked, so toggling the plugin later
            // reaches a notifier that already exists.
            _notifierService.SetNotifier(new MultiServerNotifier(runtime, _settings, () => Disabled));
        }
        else
        {
            _notifierService.SetNotifier(new SingleServerNotifier(runtime, _settings, () => Disabled));
        }

        await _notifierService.StartAsync().ConfigureAwait(false);
    }

    private async Task OnRuntimeShutdownAsync(object sender, EventArgs e, CancellationToken token)
    {
        // The notifier is stopped before it is cleared, and the next start that is not cold
        // installs a new one.
        await _notifierService.StopAsync().ConfigureAwait(false);
        _notifierService.ClearNotifier();
    }
}
