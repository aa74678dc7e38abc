/*
 * Starts a workflow runtime in single-server mode. It loads settings and refuses to start if
 * multi-server runtimes share the persistence store, then creates or updates this runtime's record
 * with Single status. Unless the settings disable it, all running processes are restored in
 * parallel. The timer manager starts only after those restore actions have been awaited, so timers
 * never run alongside restoration.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime.Settings;

namespace RenvoVio.Workflow.Core.Runtime.ServiceRunners
{
	public class SingleServerServiceRunner:IWorkflowServiceRunner
	{
        /// <summary>
        /// Its token is handed to both the restorer and the parallel restore run.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        private readonly WorkflowRuntime _workflowRuntime;
        private readonly ISingleServerSettingsSource _settingSource;

        /// <summary>
        /// Wraps fixed settings in an in-memory source, so both constructors read settings the same
        /// way.
        /// </summary>
        public SingleServerServiceRunner(WorkflowRuntime runtime, SingleServerSettings singleServerSettings): 
            this(runtime, new InMemorySingleServerSettingsSource(singleServerSettings))
        {
            
        }
        
        public SingleServerServiceRunner(WorkflowRuntime runtime, ISingleServerSettingsSource settingSource)
        {
            _workflowRuntime = runtime;
            _settingSource = settingSource;
        }

        public bool IsSupportsMultiServer => false;

        public async Task StartAsync(ITimerManager manager)
        {
            var settings = await _settingSource.GetSettingsAsync().ConfigureAwait(false);
            // Checked before the runtime record is written, so a refused start leaves no Single
            // status behind.
            if(await _workflowRuntime.PersistenceProvider.MultiServerRuntimesExistAsync().ConfigureAwait(false))
                throw new InvalidOperationException(
                    "Multiserver runtimes exist in the same persistence storage. Single server runtime can't run alongside multiserver runtimes.");

            var record = await _workflowRuntime.PersistenceProvider.GetWorkflowRuntimeModelAsync(_workflowRuntime.Id).ConfigureAwait(false);
            // On first start the record is created. On later starts with the same Id the existing
            // record is kept and only its status is set.
            if (record == null)
                await _workflowRuntime.PersistenceProvider
                    .CreateWorkflowRuntimeAsync(_workflowRuntime.Id, RuntimeStatus.Single)
                    .ConfigureAwait(false);
            else
                await _workflowRuntime.PersistenceProvider
                    .UpdateWorkflowRuntimeStatusAsync(record, RuntimeStatus.Single)
                    .ConfigureAwait(false);

            if (!settings.DoNotRestoreOnStart)
            {
                //restore all non-finalized processes
                var restorer = new SingleServerRestorer(_workflowRuntime, _cancellationTokenSource.Token); 
                var restorerActions = new List<Func<Task>>();   
                // One restore action is built per running process id. None of them executes until
                // ParallelAsync runs the list.
                foreach (var id in await _workflowRuntime.PersistenceProvider.GetRunningProcessesAsync().ConfigureAwait(false))
                {
                    restorerActions.Add(restorer.GetRestorerAsyncAction(id));
                }

                if (restorerActions.Count > 0)
                {
                    // Example: 8 processors with a multiplier of 2 allow 16 restore actions to run
                    // at once.
                    var processes = Environment.ProcessorCount * settings.MaxDegreeOfParallelismMultiplier;
                    await restorerActions.ParallelAsync(_cancellationTokenSource.Token, processes).ConfigureAwait(false);
                }
            }

            // Timers start only when a manager is given and the runtime is not cold. Restoring
            // above runs regardless of IsCold.
            if (manager != null && !_workflowRuntime.IsCold)
                await manager.StartAsync().ConfigureAwait(false);
        }
    }
}
