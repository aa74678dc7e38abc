/*
 * Carries server configuration flags to callers; currently only developer mode.
 */
namespace RenvoVio.WorkflowServer.Model;

public class ConfigurationSettings
{
    public bool DeveloperMode;

    public ConfigurationSettings()
    {
    }
    
    /// <summary>
    /// Copies the developer mode flag from the runtime's server settings, so the runtime and its
    /// ServerSettings must be non-null.
    /// </summary>
    public ConfigurationSettings(WorkflowServerRuntime wsRuntime)
    {
        DeveloperMode = wsRuntime.ServerSettings.DeveloperMode;
    }
}
