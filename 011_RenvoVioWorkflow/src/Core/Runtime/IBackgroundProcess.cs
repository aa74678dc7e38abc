using System.Threading.Tasks;

namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// Work that runs in the background of a runtime and is stopped when the runtime shuts down.
    /// </summary>
    public interface IBackgroundProcess
    {
        Task StopAsync();
    }
}
