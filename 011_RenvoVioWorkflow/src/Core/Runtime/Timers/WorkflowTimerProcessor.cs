/*
 * Processes a group of due workflow timers one at a time, earliest first, for a runtime under a
 * shared cancellation token. GetTimerProcessorAsyncAction wraps a group in a delegate. For each
 * timer, that delegate loads the process instance, sets it to Running and claims the timer by
 * marking it ignored, then runs the timer and deletes it. If the claim affects no rows, the timer
 * is skipped and the instance's status is reverted. Any exception ends processing of the whole
 * group after logging. The timer is deleted if it was claimed or its process was not found, and in
 * some cases the status is reset.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;

namespace RenvoVio.Workflow.Core.Runtime.Timers
{
    public class WorkflowTimerProcessor
    {
        private readonly WorkflowRuntime _workflowRuntime;
        /// <summary>
        /// Checked only between timers; a timer whose processing has started runs to the end.
        /// </summary>
        private readonly CancellationToken _token;

        public WorkflowTimerProcessor(WorkflowRuntime workflowRuntime, CancellationToken token)
        {
            _workflowRuntime = workflowRuntime;
            _token = token;
        }

        private async Task TimerProcessorAction(IGrouping<Guid, Model.WorkflowTimer> timersGroup)
        {
            // Example: timers whose NextExecutionDateTime values are T+5 and T+1 are handled in
            // the order T+1, then T+5.
            foreach (var timer in
                     timersGroup.OrderBy(x => x.NextExecutionDateTime)) //Execute earliest first among the group
            {
                // On cancellation the remaining timers of the group are neither run nor deleted.
                if (_token.IsCancellationRequested)
                {
                    _workflowRuntime.LogDebugIfLoggerExists("Timer processing was cancelled", new()
                    {
                        ["RootProcessId"] = timer.RootProcessId.ToString("D"),
                        ["RuntimeId"] = _workflowRuntime.Id
                    });
                    return;
                }

                // Records whether SetTimerIgnoreAsync claimed this timer, which decides whether
                // most error handlers delete it.
                bool timerWasLocked = false;
                // Stays null if loading the instance throws, in which case the generic handler
                // skips the status reset.
                ProcessInstance processInstance = null;

                // Text flag for the log entries: a timer belongs to a subprocess when its process
                // id differs from its root process id.
                var isSubprocess = (timer.ProcessId != timer.RootProcessId)
                    .ToLowerCaseString();
                
                try
                {
                    processInstance = await _workflowRuntime.Builder.GetProcessInstanceAsync(timer.ProcessId)
                        .ConfigureAwait(false);
                    await _workflowRuntime.PersistenceProvider.FillProcessParametersAsync(processInstance)
                        .ConfigureAwait(false);

                    _workflowRuntime.LogDebugIfLoggerExists("Starting timer processing", new()
                    {
                        ["TimerId"] = timer.TimerId.ToString("D"),
                        ["TimerName"] = timer.Name,
                        ["IsSubprocess"] = isSubprocess,
                        ["ProcessId"] = timer.ProcessId.ToString("D"),
                        ["RootProcessId"] = timer.RootProcessId.ToString("D"),
                        ["RuntimeId"] = _workflowRuntime.Id
                    });
                    
                    _workflowRuntime.LogDebugIfLoggerExists("Trying to set a 'Running' status for an instance", new()
                    {
                        ["IsSubprocess"] = isSubprocess,
                        ["ProcessId"] = timer.ProcessId.ToString("D"),
                        ["RootProcessId"] = timer.RootProcessId.ToString("D"),
                        ["RuntimeId"] = _workflowRuntime.Id
                    });
                    // The Running status is set before the timer is claimed; if this throws,
                    // timerWasLocked is still false, so every handler except the process-not-found
                    // one leaves the timer in place.
                    await _workflowRuntime.SetProcessNewStatusAsync(processInstance, ProcessStatus.Running,false)
                        .ConfigureAwait(false);

                    // Marks the timer ignored and returns the number of rows affected; a nonzero
                    // count means this processor claimed it.
                    int rowAffected = await _workflowRuntime.PersistenceProvider.SetTimerIgnoreAsync(timer.TimerId)
                        .ConfigureAwait(false);

                    if (rowAffected == 0) //Timer has been changed in the time of execution
                    {
                        _workflowRuntime.LogDebugIfLoggerExists("Timer was changed in time of execution.", new()
                        {
                            ["TimerId"] = timer.TimerId.ToString("D"),
                            ["TimerName"] = timer.Name,
                            ["IsSubprocess"] = isSubprocess,
                            ["ProcessId"] = timer.ProcessId.ToString("D"),
                            ["RootProcessId"] = timer.RootProcessId.ToString("D"),
                            ["RuntimeId"] = _workflowRuntime.Id
                        });
                        // The instance was set to Running above, so its status is reverted before
                        // moving on to the group's next timer.
                        await _workflowRuntime.SetIdledOrFinalizedStatusAsync(processInstance, processInstance.CurrentActivity).ConfigureAwait(false);
                        continue;
                    }

                    timerWasLocked = true;

                    // On a false result the Running status is reverted to idled or finalized; the
                    // timer is deleted either way.
                    bool result = await _workflowRuntime.ExecuteTimerAsync(processInstance, timer.Name)
                        .ConfigureAwait(false);
                    if (!result)
                    {
                        await _workflowRuntime.SetIdledOrFinalizedStatusAsync(processInstance, processInstance.CurrentActivity)
                            .ConfigureAwait(false);
                    }

                    _workflowRuntime.LogDebugIfLoggerExists("Timer execution is finished", new()
                    {
                        ["TimerId"] = timer.TimerId.ToString("D"),
                        ["TimerName"] = timer.Name,
                        ["IsSubprocess"] = isSubprocess,
                        ["ProcessId"] = timer.ProcessId.ToString("D"),
                        ["RootProcessId"] = timer.RootProcessId.ToString("D"),
                        ["RuntimeId"] = _workflowRuntime.Id
                    });
                    
                    await DeleteLockedTimer(true, timer).ConfigureAwait(false);
                    _workflowRuntime.LogDebugIfLoggerExists("Timer deleted", new()
                    {
                        ["TimerId"] = timer.TimerId.ToString("D"),
                        ["TimerName"] = timer.Name,
                        ["IsSubprocess"] = isSubprocess,
                        ["ProcessId"] = timer.ProcessId.ToString("D"),
                        ["RootProcessId"] = timer.RootProcessId.ToString("D"),
                        ["RuntimeId"] = _workflowRuntime.Id
                    });
                }
                catch (ImpossibleToSetStatusException ex)
                {
                    _workflowRuntime.LogExceptionIfLoggerExists(ex, "Can't change process status", new()
                    {
                        ["TimerId"] = timer.TimerId.ToString("D"),
                        ["TimerName"] = timer.Name,
                        ["IsSubprocess"] = isSubprocess,
                        ["ProcessId"] = timer.ProcessId.ToString("D"),
                        ["RootProcessId"] = timer.RootProcessId.ToString("D"),
                        ["RuntimeId"] = _workflowRuntime.Id
                    });
                    // The timer is deleted only if it was claimed; returning ends the whole group,
                    // so its later timers stay stored.
                    await DeleteLockedTimer(timerWasLocked, timer).ConfigureAwait(false);
                    return;
                }
                catch (ProcessNotFoundException ex)
                {
                    _workflowRuntime.LogExceptionIfLoggerExists(ex, "Process not found", new()
                    {
                        ["TimerId"] = timer.TimerId.ToString("D"),
                        ["TimerName"] = timer.Name,
                        ["RuntimeId"] = _workflowRuntime.Id,
                        ["IsSubprocess"] = isSubprocess,
                        ["ProcessId"] = timer.ProcessId.ToString("D"),
                        ["RootProcessId"] = timer.RootProcessId.ToString("D")
                    });
                    // A timer whose process is not found is deleted whether or not it was claimed.
                    await DeleteLockedTimer(true, timer).ConfigureAwait(false);
                    return;
                }
                catch (StatusNotDefinedException ex)
                {
                    _workflowRuntime.LogExceptionIfLoggerExists(ex, "Process status not found", new()
                    {
                        ["TimerId"] = timer.TimerId.ToString("D"),
                        ["TimerName"] = timer.Name,
                        ["RuntimeId"] = _workflowRuntime.Id,
                        ["IsSubprocess"] = isSubprocess,
                        ["ProcessId"] = timer.ProcessId.ToString("D"),
                        ["RootProcessId"] = timer.RootProcessId.ToString("D")
                    });
                    await DeleteLockedTimer(timerWasLocked, timer).ConfigureAwait(false);
                    return;
                }
                catch (Exception exception)
                {
                    _workflowRuntime.LogExceptionIfLoggerExists(exception,
                        "Caught an error during the timer execution", new()
                        {
                            ["TimerId"] = timer.TimerId.ToString("D"),
                            ["TimerName"] = timer.Name,
                            ["RuntimeId"] = _workflowRuntime.Id,
                            ["IsSubprocess"] = isSubprocess,
                            ["ProcessId"] = timer.ProcessId.ToString("D"),
                            ["RootProcessId"] = timer.RootProcessId.ToString("D")
                        });
                    await DeleteLockedTimer(timerWasLocked, timer).ConfigureAwait(false);

                    // The status is reset unless the exception is a ProcessExecutionException
                    // reporting that the status was already set correctly; with no loaded instance
                    // there is nothing to reset.
                    if (processInstance != null)
                    {
                        if (!(exception is ProcessExecutionException processExecutionException) ||
                            !processExecutionException.ProcessStatusWasCorrectlySet)
                        {
                            await _workflowRuntime.SetIdledOrFinalizedStatusAsync(processInstance, processInstance.CurrentActivity)
                                .ConfigureAwait(false);
                        }
                    }

                    return;
                }
            }
        }

        /// <summary>
        /// Deletes the timer only when it was claimed, and logs a delete failure instead of
        /// rethrowing it, so a handler that calls this can still finish its own cleanup and return.
        /// </summary>
        private async Task DeleteLockedTimer(bool timerWasLocked, Model.WorkflowTimer timer)
        {
            if (!timerWasLocked) return;
            try
            {
                await _workflowRuntime.PersistenceProvider.DeleteTimerAsync(timer.TimerId)
                    .ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _workflowRuntime.LogExceptionIfLoggerExists(exception, "Unable to delete timer", new()
                {
                    ["TimerId"] = timer.TimerId.ToString("D"),
                    ["TimerName"] = timer.Name,
                    ["RuntimeId"] = _workflowRuntime.Id,
                    ["IsSubprocess"] = (timer.ProcessId != timer.RootProcessId).
                        ToLowerCaseString(),
                    ["ProcessId"] = timer.ProcessId.ToString("D"),
                    ["RootProcessId"] = timer.RootProcessId.ToString("D")
                });
            }
        }

        /// <summary>
        /// Logs the group key as the root process id and returns a delegate that processes the
        /// group when invoked; no timer is touched before then.
        /// </summary>
        public Func<Task> GetTimerProcessorAsyncAction(IGrouping<Guid, Model.WorkflowTimer> timersGroup)
        {
            _workflowRuntime.LogDebugIfLoggerExists("Timer processor created", new()
            {
                ["RootProcessId"] = timersGroup.Key.ToString("D"),
                ["RuntimeId"] = _workflowRuntime.Id
            });
            
            return async () => { await TimerProcessorAction(timersGroup).ConfigureAwait(false); };
        }
    }
}
