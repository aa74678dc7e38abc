using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Execution
{
    /// <summary>
    /// Runs a piece of process execution either in the caller's thread or, when the caller asks
    /// for it, in a thread of the pool that nobody awaits (a subprocess started with the
    /// AnotherThread startup type, a subprocess merge that must wait for its parent).
    /// </summary>
    internal static class MultiThreadProcessExecutor
    {
        /// <summary>
        /// Asks inNewThread whether to leave the caller's thread, then runs action with the
        /// answer. In the caller's thread the action is awaited and its exception reaches the
        /// caller. In another thread the call returns at once; the branch holds an operation slot
        /// of the shutdown manager, so shutdown waits for it, and its exception is logged, since
        /// no caller is left to receive it. While the runtime is shutting down no branch is
        /// started, and the action runs in the caller's thread instead. status is the status the
        /// process reaches in the branch and transition the transition that started it; both are
        /// written to the logs of the branch.
        /// </summary>
        public static async Task ExecuteAsync(WorkflowRuntime runtime, ProcessInstance processInstance, ProcessStatus status,
            TransitionDefinition transition, Func<Task<bool>> inNewThread, Func<bool, Task> action)
        {
            if (!await inNewThread().ConfigureAwait(false))
            {
                await action(false).ConfigureAwait(false);
                return;
            }

            var shutdownManager = runtime.ShutdownManager;

            if (shutdownManager != null && !shutdownManager.TryBeginOperation())
            {
                await action(false).ConfigureAwait(false);
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    await action(true).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    var message = $"Error while executing the process in another thread after the transition '{transition?.Name}'. Expected status: {status?.Name}.";

                    runtime.LogExceptionIfLoggerExists(ex, message, new Dictionary<string, string>
                    {
                        { WorkflowLoggingKeys.RuntimeId, runtime.Id },
                        { "ProcessId", processInstance.ProcessId.ToString("D") },
                        { "RootProcessId", processInstance.RootProcessId.ToString("D") },
                        { "TransitionName", transition?.Name },
                        { "ProcessStatus", status?.Name }
                    });

                    runtime.TryLogProcess(processInstance.RootProcessId, message, new Dictionary<string, object>
                    {
                        { "RuntimeId", runtime.Id },
                        { "TenantId", processInstance.TenantId },
                        { "SchemeCode", processInstance.SchemeCode },
                        { "ProcessId", processInstance.ProcessId },
                        { "IsSubprocess", processInstance.IsSubprocess },
                        { "TransitionName", transition?.Name },
                        { "ProcessStatus", status?.Name }
                    }, ex: ex);
                }
                finally
                {
                    shutdownManager?.EndOperation();
                }
            });
        }
    }
}
