namespace RenvoVio.Workflow.RealTimeTrackingPlugin;

public sealed class RealTimeTrackingPluginSettings
{
    public RealTimeTrackingPluginSettings()
    {
        // Default poll interval of 2 seconds, used in multi-server mode.
        MultiServerModeProcessPollInterval = TimeSpan.FromSeconds(2);
    }
    
    /// <summary>
    /// The interval between polls for processes in multi-server mode. The default value is 2 seconds.
    /// </summary>
    public TimeSpan MultiServerModeProcessPollInterval { get; set; }
}
