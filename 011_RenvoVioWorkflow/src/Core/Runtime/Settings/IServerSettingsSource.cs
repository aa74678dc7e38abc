using System.Threading.Tasks;

namespace RenvoVio.Workflow.Core.Runtime.Settings
{
    /// <summary>
    /// Where server settings of type T are read from and saved to.
    /// </summary>
    public interface IServerSettingsSource<T>
    {
        Task<T> GetSettingsAsync();

        Task SaveSettingsAsync(T settings);
    }
}
