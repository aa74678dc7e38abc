namespace RenvoVio.Workflow.Core.Runtime.Settings
{
    /// <summary>
    /// Source of the settings shared by runtimes that run together over one persistence store.
    /// </summary>
    public interface IMultiServerSettingsSource : IServerSettingsSource<MultiServerSettings>
    {
    }
}
