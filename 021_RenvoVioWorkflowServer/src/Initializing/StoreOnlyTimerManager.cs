using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.WorkflowServer.Initializing
{
    /// <summary>
    /// The timer manager of a server with DisableTimeManager, which leaves timers to another
    /// server: the timers of its processes are stored by the runtime's own manager, but this server
    /// never runs them.
    /// </summary>
    internal sealed class StoreOnlyTimerManager : ITimerManager
    {
        private readonly ITimerManager _manager;

        public StoreOnlyTimerManager(ITimerManager manager)
        {
            _manager = manager;
        }

        public bool IsSupportsMultiServer => _manager.IsSupportsMultiServer;

        public void Init(WorkflowRuntime runtime) => _manager.Init(runtime);

        public Task StartAsync() => Task.CompletedTask;

        public Task StopAsync() => Task.CompletedTask;

        public Task ClearAndRegisterTimersAsync(ProcessInstance processInstance) => _manager.ClearAndRegisterTimersAsync(processInstance);
    }
}
