using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// Registers the timers of process instances and runs the ones that are due.
    /// </summary>
    public interface ITimerManager
    {
        /// <summary>
        /// Binds the manager to its runtime; called once, before StartAsync.
        /// </summary>
        void Init(WorkflowRuntime runtime);

        /// <summary>
        /// Starts executing due timers.
        /// </summary>
        Task StartAsync();

        /// <summary>
        /// Stops executing timers.
        /// </summary>
        Task StopAsync();

        /// <summary>
        /// Whether the manager shares its timers with other runtimes over one persistence store.
        /// </summary>
        bool IsSupportsMultiServer { get; }

        /// <summary>
        /// Replaces the registered timers of the instance with those of its current activity.
        /// </summary>
        Task ClearAndRegisterTimersAsync(ProcessInstance processInstance);
    }
}
