using System.Threading.Tasks;

namespace RenvoVio.Workflow.Core.Runtime.ServiceRunners
{
    /// <summary>
    /// Brings a runtime into service on start: restores interrupted processes and starts the timer
    /// manager.
    /// </summary>
    public interface IWorkflowServiceRunner
    {
        /// <summary>
        /// Whether the runner works with other runtimes over one persistence store.
        /// </summary>
        bool IsSupportsMultiServer { get; }

        Task StartAsync(ITimerManager manager);
    }
}
