/*
 * Builds the deferred work that restores one interrupted workflow process after a runtime stops or
 * loses ownership of it. The returned delegate loads the process, works out whether it should
 * become terminated or errored, and asks the runtime's registered restorers for a custom decision.
 * In multi-server mode it then checks that the runtime's lock still matches the caller's. It
 * applies the decision by deleting, re-running or resuming the process, and falls back to the
 * default restore of setting the new status. Nothing runs until the caller invokes the delegate,
 * and each invocation repeats the whole sequence.
 */
using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime.ProcessRestoring;

namespace RenvoVio.Workflow.Core.Runtime.ServiceRunners
{
    /// <summary>
    /// Derived runners share this restore logic; all state is set once in the constructor and only
    /// read afterwards.
    /// </summary>
    public abstract class RestorerBase
    {
        private readonly WorkflowRuntime _runtimeOwner;
        private readonly CancellationToken _token;
        /// <summary>
        /// When true, each restore first checks the runtime lock in persistence before changing the
        /// process.
        /// </summary>
        private readonly bool _isMultiServer;

        protected RestorerBase(WorkflowRuntime runtimeOwner, bool isMultiServer, CancellationToken token)
        {
            _runtimeOwner = runtimeOwner;
            _token = token;
            _isMultiServer = isMultiServer;
        }

        /// <summary>
        /// Returns a delegate rather than running the restore, so callers can schedule or retry it.
        /// In multi-server mode, runtimeId and runtimeLock must identify the runtime and the lock
        /// value the caller expects. isSelfRestore selects whether a lock mismatch throws or is
        /// only logged.
        /// </summary>
        protected Func<Task> GetRestorerAsyncAction(Guid processId, string runtimeId = null, bool isSelfRestore = false, Guid runtimeLock = default(Guid))
        {
            return async () =>
                               {
                                   // The runtime token is checked only here, before any loading;
                                   // once past this point, cancellation no longer stops the
                                   // restore.
                                   _token.ThrowIfCancellationRequested();

                                   var processInstance = await _runtimeOwner.Builder.GetProcessInstanceAsync(processId).ConfigureAwait(false);
                                   // System parameters are filled before the status is determined,
                                   // which suggests that step reads them.
                                   await _runtimeOwner.PersistenceProvider.FillSystemProcessParametersAsync(processInstance).ConfigureAwait(false);

                                   // This status is used by the restorer selection, the default
                                   // restore and the error log.
                                   var newStatus = await processInstance.DetermineTerminatedOrErrorStatusToSetAsync().ConfigureAwait(false);

                                   RestoreDecision restoreDecision = null;

                                   // Restorers are asked in registration order and the first one
                                   // that claims the scheme and status decides. If none claims it,
                                   // restoreDecision stays null and the default restore runs.
                                   foreach (var processRestorer in _runtimeOwner.ProcessRestorers)
                                   {
                                       if (processRestorer.NeedCustomRestore(processInstance.SchemeCode, newStatus))
                                       {
                                           // Persisted parameters are loaded only when a custom
                                           // restorer is chosen, so its decision can read them;
                                           // the default path skips this load.
                                           await _runtimeOwner.PersistenceProvider.FillPersistedProcessParametersAsync(processInstance)
                                                      .ConfigureAwait(false);

                                           restoreDecision = processRestorer.GetCustomRestoreDecision(processInstance);
                                           break;
                                       }
                                   }

                                   //Checking runtime lock in multi-server mode
                                   if (_isMultiServer)
                                   {
                                       // The lock is checked after the decision is computed but
                                       // before anything is changed, so a process owned by another
                                       // runtime is left untouched.
                                       var runtimeModel = await _runtimeOwner.PersistenceProvider.GetWorkflowRuntimeModelAsync(runtimeId).ConfigureAwait(false);

                                       //Case 1: runtime unregistered (runtimeModel == null)
                                       //Case 2 : runtime lock was changed by another runtime through SelfTransfer procedure
                                       if (runtimeModel == null || runtimeModel.Lock != runtimeLock)
                                       {
                                           // A self restore treats a changed lock as a conflict
                                           // the caller must see, so it throws; any other restore
                                           // just logs and stops.
                                           if (isSelfRestore)
                                           {
                                               _runtimeOwner.LogErrorIfLoggerExists("Lock was changed during self restore attempt",
                                                   new System.Collections.Generic.Dictionary<string, string>
                                                   {
                                                       {"ProcessId", processId.ToString("D")}
                                                   });
                                               throw new SelfRestoreConcurrencyException();
                                           }

                                           _runtimeOwner.LogErrorIfLoggerExists("Lock was changed during restore attempt",
                                               new System.Collections.Generic.Dictionary<string, string> { { "ProcessId", processId.ToString("D") } });
                                           // Returning here leaves the process status and timers
                                           // unchanged.
                                           return;
                                       }
                                   }

                                   // Only applying the decision is guarded; failures while
                                   // loading, choosing a restorer or checking the lock escape to
                                   // the caller without the default fallback.
                                   try
                                   {
                                       // A null decision and an explicit Default decision take the
                                       // same path.
                                       if (restoreDecision == null || restoreDecision.Type == RestoreDecisionTypes.Default)
                                       {
                                           await DefaultRestoreAsync(processInstance, newStatus, isSelfRestore).ConfigureAwait(false);
                                           return;
                                       }

                                       // A decision type without a case here returns without
                                       // changing the process.
                                       switch (restoreDecision.Type)
                                       {
                                           case RestoreDecisionTypes.Delete:
                                               // After this delete, no timer cleanup or status
                                               // change follows.
                                               await _runtimeOwner.DeleteInstanceDuringRestoreAsync(processInstance).ConfigureAwait(false);
                                               _runtimeOwner.LogDebugIfLoggerExists("The process was deleted due to restore decision",
                                                   new System.Collections.Generic.Dictionary<string, string>
                                                   {
                                                       {"ProcessId", processId.ToString("D")},
                                                       {"RestoreDecision", restoreDecision.Type.ToString()}
                                                   });
                                               break;
                                           case RestoreDecisionTypes.RunFromCurrentActivity:
                                               // Decision parameters are applied before execution
                                               // so the activity runs with them.
                                               SetParameters(processInstance, restoreDecision);

                                               // The name is captured before execution because
                                               // running the activity can move the process to
                                               // another activity.
                                               var oldActivityName = processInstance.CurrentActivityName;

                                               // CancellationToken.None means runtime shutdown does
                                               // not interrupt the execution once it has started.
                                               await _runtimeOwner.ProcessExecutor.ExecuteCurrentActivityAsync(processInstance, CancellationToken.None).ConfigureAwait(false);

                                               // Inactive timers are cleaned up after execution,
                                               // which differs from the default restore, where
                                               // cleanup comes first.
                                               await _runtimeOwner.PersistenceProvider.DeleteInactiveTimersByProcessIdAsync(processId).ConfigureAwait(false);

                                               _runtimeOwner.LogDebugIfLoggerExists("The process was started from current activity due to restore decision",
                                                   new System.Collections.Generic.Dictionary<string, string>
                                                   {
                                                       {"ProcessId", processId.ToString("D")},
                                                       {"RestoreDecision", restoreDecision.Type.ToString()},
                                                       {"CurrentActivity", oldActivityName}
                                                   });
                                               break;
                                           case RestoreDecisionTypes.RunFromNewActivity:
                                               SetParameters(processInstance, restoreDecision);

                                               // The target activity comes from the decision, and
                                               // its name is logged below.
                                               await _runtimeOwner.ProcessExecutor.ExecuteActivityAsync(processInstance, restoreDecision.Activity,
                                                   CancellationToken.None).ConfigureAwait(false);

                                               await _runtimeOwner.PersistenceProvider.DeleteInactiveTimersByProcessIdAsync(processId).ConfigureAwait(false);

                                               _runtimeOwner.LogDebugIfLoggerExists("The process was started from new activity due to restore decision",
                                                   new System.Collections.Generic.Dictionary<string, string>
                                                   {
                                                       {"ProcessId", processId.ToString("D")},
                                                       {"RestoreDecision", restoreDecision.Type.ToString()},
                                                       {"NewActivity", restoreDecision.Activity.Name}
                                                   });
                                               break;
                                           case RestoreDecisionTypes.ResumeFromCurrentActivity:
                                               SetParameters(processInstance, restoreDecision);

                                               var oldActivityName2 = processInstance.CurrentActivityName;

                                               // Resume is passed the current activity, unlike
                                               // RunFromCurrentActivity, which re-executes it.
                                               await _runtimeOwner.ProcessExecutor.ResumeAsync(processInstance, processInstance.CurrentActivity, CancellationToken.None)
                                                    .ConfigureAwait(false);
                                               await _runtimeOwner.PersistenceProvider.DeleteInactiveTimersByProcessIdAsync(processId).ConfigureAwait(false);

                                               _runtimeOwner.LogDebugIfLoggerExists("The process was resumed from current activity due to restore decision",
                                                   new System.Collections.Generic.Dictionary<string, string>
                                                   {
                                                       {"ProcessId", processId.ToString("D")},
                                                       {"RestoreDecision", restoreDecision.Type.ToString()},
                                                       {"CurrentActivity", oldActivityName2}
                                                   });
                                               break;
                                           case RestoreDecisionTypes.ResumeFromNewActivity:
                                               SetParameters(processInstance, restoreDecision);

                                               // Resumes at the activity chosen by the decision
                                               // rather than the current one.
                                               await _runtimeOwner.ProcessExecutor.ResumeAsync(processInstance, restoreDecision.Activity, CancellationToken.None)
                                                    .ConfigureAwait(false);
                                               await _runtimeOwner.PersistenceProvider.DeleteInactiveTimersByProcessIdAsync(processId).ConfigureAwait(false);

                                               _runtimeOwner.LogDebugIfLoggerExists("The process was resumed from new activity due to restore decision",
                                                   new System.Collections.Generic.Dictionary<string, string>
                                                   {
                                                       {"ProcessId", processId.ToString("D")},
                                                       {"RestoreDecision", restoreDecision.Type.ToString()},
                                                       {"NewActivity", restoreDecision.Activity.Name}
                                                   });
                                               break;
                                       }
                                   }
                                   catch (Exception e)
                                   {
                                       // Keeps a self-restore concurrency conflict visible to the
                                       // caller instead of turning it into a default restore.
                                       if (e is SelfRestoreConcurrencyException)
                                       {
                                           throw;
                                       }

                                       // restoreDecision cannot be null in this log entry unless
                                       // the default restore itself failed, in which case the
                                       // RestoreDecision value is null.
                                       _runtimeOwner.LogExceptionIfLoggerExists(e, "Error during process restore attempt",
                                           new System.Collections.Generic.Dictionary<string, string>
                                           {
                                               {"ProcessId", processId.ToString("D")},
                                               {"NewStatus", newStatus.Id.ToString()},
                                               {"RestoreDecision", restoreDecision?.Type.ToString()}
                                           });

                                       // The fallback repeats the default restore even when the
                                       // default restore was what failed; an exception thrown here
                                       // is not caught and reaches the caller.
                                       await DefaultRestoreAsync(processInstance, newStatus, isSelfRestore).ConfigureAwait(false);
                                   }


                               };
        }


        /// <summary>
        /// The default restore clears inactive timers first and then writes the terminated or error
        /// status chosen earlier.
        /// </summary>
        private async Task DefaultRestoreAsync(ProcessInstance processInstance, ProcessStatus newStatus, bool isSelfRestore)
        {
            await _runtimeOwner.PersistenceProvider.DeleteInactiveTimersByProcessIdAsync(processInstance.ProcessId).ConfigureAwait(false);
            // The third argument is passed as false here; its effect lies inside the runtime
            // method.
            await _runtimeOwner.SetProcessNewStatusAsync(processInstance, newStatus, false).ConfigureAwait(false);
            _runtimeOwner.LogDebugIfLoggerExists("The process was restored default way",
                new System.Collections.Generic.Dictionary<string, string> {
                    { "ProcessId", processInstance.ProcessId.ToString("D") }
                });
        }

        /// <summary>
        /// Copies the decision's parameters onto the instance, and each parameter's purpose depends
        /// on whether its key is listed in Persist.
        /// </summary>
        private void SetParameters(ProcessInstance processInstance, RestoreDecision restoreDecision)
        {
            foreach (var parameter in restoreDecision.ProcessParameters)
            {
                // A linear scan of Persist for each parameter. For example, with parameters {A: 1,
                // B: 2} and Persist [A], A is set as Persistence and B as Temporary.
                bool isPersist = restoreDecision.Persist.Any(x => x == parameter.Key);
                var parameterPurpose = isPersist ? ParameterPurpose.Persistence : ParameterPurpose.Temporary;
                processInstance.SetParameter(parameter.Key, parameter.Value, parameterPurpose);
            }
        }
    }
}
