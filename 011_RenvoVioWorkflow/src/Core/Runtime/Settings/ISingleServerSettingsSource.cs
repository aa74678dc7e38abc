namespace RenvoVio.Workflow.Core.Runtime.Settings
{
    /// <summary>
    /// Source of the settings of a runtime that runs alone.
    /// </summary>
    public interface ISingleServerSettingsSource : IServerSettingsSource<SingleServerSettings>
    {
    }
}
