/*
 * Merges a finished forked subprocess back into its parent process instance.
 * MergeSubprocessIntoParentAsync loads the parent and finds the fork transition that links the
 * subprocess's previous and current activities in the parent scheme. It then hands control to
 * MultiThreadProcessExecutor, together with an attempt to lock the parent and a merge callback.
 * The callback waits for the parent when it could not be locked and copies subprocess parameters
 * into the parent according to the transition's merge strategy. It then drops the subprocess tree
 * and continues the parent, either through SetActivityWithExecutionAsync or by running the
 * parent's non-fork auto transitions. On failure, the parent's status is moved back to Idled or to
 * its activity's status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Subprocess;

namespace RenvoVio.Workflow.Core.Execution
{
    /// <summary>
    /// Coordinates the merge of a subprocess into its parent on behalf of the owning
    /// WorkflowRuntime, whose builder, persistence provider, settings and executor it uses
    /// throughout.
    /// </summary>
    internal sealed class SubprocessManager
    {
        /// <summary>
        /// Runtime that supplies every service this class calls; it is set once in the constructor
        /// and never replaced.
        /// </summary>
        private readonly WorkflowRuntime _runtimeOwner;

        public SubprocessManager(WorkflowRuntime runtimeOwner)
        {
            _runtimeOwner = runtimeOwner;
        }

        /// <summary>
        /// Entry point called for a subprocess that has reached its end: it either discards the
        /// subprocess or schedules the merge into its parent.
        /// </summary>
        public async Task MergeSubprocessIntoParentAsync(ProcessInstance subProcessInstance)
        {
            // The subprocess must carry a parent id, because Value on an empty nullable throws.
            // This load sits outside the try, so a failure here does not reset the subprocess
            // status.
            var parentProcessInstance = await _runtimeOwner.Builder
                .GetProcessInstanceAsync(subProcessInstance.ParentProcessId!.Value)
                .ConfigureAwait(false);


            try
            {
                // A subprocess with no previous activity has no transition to match, so it is
                // dropped without touching the parent.
                if (subProcessInstance.PreviousActivityName is null)
                {
                    await DropProcessAndItsSubprocessesAsync(subProcessInstance).ConfigureAwait(false);
                    return;
                }

                // Both activities are looked up in the parent's scheme, since the merge transition
                // belongs to the parent's definition.
                var from = parentProcessInstance.ProcessScheme.FindActivity(subProcessInstance.PreviousActivityName);
                var to = parentProcessInstance.ProcessScheme.FindActivity(subProcessInstance.CurrentActivityName);

                // Only a fork transition between the two activities qualifies; if several match,
                // the first one is used.
                var finalTransition = parentProcessInstance.ProcessScheme.FindTransitions(from, to).FirstOrDefault(t => t.IsFork);
                if (finalTransition == null)
                {
                    await DropProcessAndItsSubprocessesAsync(subProcessInstance).ConfigureAwait(false);
                    return;
                }

                // The lock delegate returns true when the parent could not be locked. The merge
                // callback receives locked as the inverse of inNewThread, so a merge that runs on
                // a new thread always waits for the parent first.
                await MultiThreadProcessExecutor.ExecuteAsync(
                    _runtimeOwner,
                    subProcessInstance,
                    ProcessStatus.Finalized,
                    finalTransition,
                    async () => !(await TryLockProcess(parentProcessInstance).ConfigureAwait(false))
                ,
                    inNewThread => MergeWhenParentProcessWillBeIdledAsync(subProcessInstance, parentProcessInstance, finalTransition, to, !inNewThread)
                ).ConfigureAwait(false);
            }
            catch (Exception exc)
            {
                // Any failure puts the subprocess back into Idled before the error is rethrown,
                // wrapped with the parent id.
                await _runtimeOwner.SetProcessNewStatusAsync(subProcessInstance, ProcessStatus.Idled)
                    .ConfigureAwait(false);

                throw new Exception($"Error Merging Workflow Id={parentProcessInstance.ProcessId}", exc);
            }
        }

        /// <summary>
        /// Uses setting the parent's persisted status to Running as a lock.
        /// ImpossibleToSetStatusException is read as "held elsewhere" and returns false, while any
        /// other exception propagates to the caller.
        /// </summary>
        private async Task<bool> TryLockProcess(ProcessInstance parentProcessInstance)
        {
            try
            {
                await _runtimeOwner.PersistenceProvider
                    .SetProcessStatusAsync(parentProcessInstance.ProcessId, ProcessStatus.Running)
                    .ConfigureAwait(false);

                return true;
            }
            catch (ImpossibleToSetStatusException)
            {
                return false;
            }
        }

        /// <summary>
        /// Performs the merge itself. The locked flag tells it whether the parent is already held
        /// in Running; when it is false, the method first waits for the parent to become available.
        /// </summary>
        private async Task MergeWhenParentProcessWillBeIdledAsync(ProcessInstance processInstance,
            ProcessInstance parentProcessInstance, TransitionDefinition finalTransition, ActivityDefinition to, bool locked)
        {
            try
            {
                if (!locked)
                {
                    // The wait object is tied to both the parent and the subprocess ids and is
                    // disposed as soon as the wait ends, whether or not it succeeded.
                    using (var wait = new ProcessStatusWait(_runtimeOwner, parentProcessInstance.ProcessId, processInstance.ProcessId))
                    {
                        var lockedOrWaited = await wait
                            .LockOrStartWaiting(TimeSpan.FromMilliseconds(_runtimeOwner.Settings.ParentProcessIdledWaitTimeout))
                            .ConfigureAwait(false);

                        if (!lockedOrWaited)
                        {
                            // If the wait failed because the parent no longer exists, the merge is
                            // abandoned quietly, since there is nothing left to merge into.
                            var exists = await _runtimeOwner.IsProcessExistsAsync(parentProcessInstance.ProcessId)
                                .ConfigureAwait(false);

                            if (!exists)
                            {
                                return;
                            }

                            // This exception type is excluded from the status reset in the catch
                            // below, so the parent's status is left untouched when the wait times
                            // out.
                            throw new ImpossibleToSetStatusException($"It’s impossible to wait until the process with Id {parentProcessInstance.ProcessId} goes to Idled or Finalized status.");
                        }
                    }
                }

                // In this branch, parameters are handed to SetActivityWithExecutionAsync as a
                // dictionary instead of being written directly onto the parent instance.
                if (finalTransition.MergeViaSetState)
                {
                    // Parent parameters are reloaded from persistence so that the null and
                    // existence checks below see the stored values.
                    await _runtimeOwner.PersistenceProvider
                        .FillProcessParametersAsync(parentProcessInstance)
                        .ConfigureAwait(false);

                    // Exposes the subprocess's parameters on the parent for the duration of the
                    // merge.
                    parentProcessInstance.MergedSubprocessParameters =
                        new ParametersCollection(processInstance.ProcessParameters, parentProcessInstance);
                    Dictionary<string, object?> parameters = new Dictionary<string, object?>();
                    List<string> persist = new List<string>();
                    List<string> implicitParameters = new List<string>();
                    List<string> parametersList = finalTransition.SubprocessSpecifiedParametersList;

                    // All four strategies skip System parameters; the two Specified strategies
                    // either keep or exclude the names in the transition's list. Any other
                    // strategy value leaves the three collections empty, so only the current
                    // command is passed on.
                    switch (finalTransition.SubprocessFinalizeParameterMergeStrategy)
                    {
                        case SubprocessFinalizeParameterMergeStrategy.OverwriteAllNulls:
                            (parameters, persist, implicitParameters) = GetParametersToOverwriteAllNull(parentProcessInstance, processInstance, p=> p.Purpose != ParameterPurpose.System);
                            break;
                        case SubprocessFinalizeParameterMergeStrategy.OverwriteAll:
                            (parameters, persist, implicitParameters) = GetParametersToOverwriteAll(processInstance, p=> p.Purpose != ParameterPurpose.System);
                            break;
                        case SubprocessFinalizeParameterMergeStrategy.OverwriteSpecified:
                            (parameters, persist, implicitParameters) = GetParametersToOverwriteAll(processInstance, p=> p.Purpose != ParameterPurpose.System && parametersList.Contains(p.Name));
                            break;
                        case SubprocessFinalizeParameterMergeStrategy.DontOverwriteSpecified:
                            (parameters, persist, implicitParameters) = GetParametersToOverwriteAll(processInstance, p=> p.Purpose != ParameterPurpose.System && !parametersList.Contains(p.Name));
                            break;
                    }

                    // The subprocess tree is removed before the parent is moved, so the parent
                    // continues without the child still present.
                    await DropProcessAndItsSubprocessesAsync(processInstance).ConfigureAwait(false);

                    // The subprocess's current command is passed to the parent under the standard
                    // current-command parameter name.
                    parameters.Add(DefaultDefinitions.ParameterCurrentCommand.Name, processInstance.CurrentCommand);

                    // Moves the parent to the fork's target activity and executes from there,
                    // using the subprocess's identity and impersonated identity. The persist and
                    // implicit name lists tell the call which of the supplied values are of those
                    // kinds.
                    await _runtimeOwner.ProcessExecutor
                        .SetActivityWithExecutionAsync(
                            processInstance.IdentityId,
                            processInstance.ImpersonatedIdentityId,
                            parameters,
                            to,
                            parentProcessInstance,
                            true,
                            CancellationToken.None,
                            persist,
                            implicitParameters,
                            true
                        )
                        .ConfigureAwait(false);
                }
                else
                {

                    // Before any parameters are copied, this checks that the subprocess still
                    // exists.
                    var exists = await _runtimeOwner.IsProcessExistsAsync(processInstance.ProcessId)
                        .ConfigureAwait(false);

                    if (!exists)
                    {
                        // If the subprocess is already gone, there is nothing to merge. The
                        // parent, which may be held in Running, is released to Idled or Finalized
                        // according to its current activity, or to Idled when it has none.
                        // Not-found and undefined-status errors end the method silently.
                        try
                        {
                            await _runtimeOwner.PersistenceProvider
                                .FillProcessParametersAsync(parentProcessInstance)
                                .ConfigureAwait(false);

                            if (!string.IsNullOrEmpty(parentProcessInstance.CurrentActivityName))
                            {
                                await _runtimeOwner
                                    .SetIdledOrFinalizedStatusAsync(parentProcessInstance,
                                        parentProcessInstance.CurrentActivity!)
                                    .ConfigureAwait(false);
                                return;
                            }
                            else
                            {
                                await _runtimeOwner
                                    .SetProcessNewStatusAsync(parentProcessInstance, ProcessStatus.Idled)
                                    .ConfigureAwait(false);
                                return;
                            }
                        }
                        catch (ProcessNotFoundException)
                        {
                            return;
                        }
                        catch (StatusNotDefinedException)
                        {
                            return;
                        }
                    }
                    else
                    {
                        // Parameters are reloaded before being written directly onto the parent,
                        // so the overwrite rules compare against stored values.
                        await _runtimeOwner.PersistenceProvider
                            .FillProcessParametersAsync(parentProcessInstance)
                            .ConfigureAwait(false);

                        parentProcessInstance.MergedSubprocessParameters =
                            new ParametersCollection(processInstance.ProcessParameters, parentProcessInstance);

                        // System parameters that are not marked as prohibited from merging are
                        // copied first, but only into names the parent lacks or holds as null. The
                        // strategy below never touches System parameters.
                        OverwriteAllNullParameters(parentProcessInstance, processInstance, p=> p.Purpose == ParameterPurpose.System && !p.MergeIntoParentProcessIsProhibited);

                        var parametersList = finalTransition.SubprocessSpecifiedParametersList;
                        switch (finalTransition.SubprocessFinalizeParameterMergeStrategy)
                        {
                            case SubprocessFinalizeParameterMergeStrategy.OverwriteAllNulls:
                                OverwriteAllNullParameters(parentProcessInstance, processInstance, p=> p.Purpose != ParameterPurpose.System);
                                break;
                            case SubprocessFinalizeParameterMergeStrategy.OverwriteAll:
                                OverwriteAllParameters(parentProcessInstance, processInstance, p=> p.Purpose != ParameterPurpose.System);
                                break;
                            case SubprocessFinalizeParameterMergeStrategy.OverwriteSpecified:
                                OverwriteAllParameters(parentProcessInstance, processInstance, p=> p.Purpose != ParameterPurpose.System && parametersList.Contains(p.Name));
                                break;
                            case SubprocessFinalizeParameterMergeStrategy.DontOverwriteSpecified:
                                OverwriteAllParameters(parentProcessInstance, processInstance, p=> p.Purpose != ParameterPurpose.System && !parametersList.Contains(p.Name));
                                break;
                        }
                    }

                    // The parent's persistence parameters are saved before the subprocess is
                    // dropped, so the merged values are stored before the child disappears.
                    await _runtimeOwner.PersistenceProvider.
                        SavePersistenceParametersAsync(parentProcessInstance).ConfigureAwait(false);

                    await DropProcessAndItsSubprocessesAsync(processInstance).ConfigureAwait(false);


                    // From the fork's target activity, only non-fork auto transitions are
                    // considered for continuing the parent.
                    var transitions = parentProcessInstance
                        .ProcessScheme
                        .GetAutoTransitionForActivity(to, ForkTransitionSearchType.NotFork)
                        .ToList();

                    // If any auto transitions exist, they run; otherwise the parent is set to
                    // Idled, which releases the Running lock.
                    if (transitions.Any())
                    {
                        await _runtimeOwner.ProcessExecutor
                            .ExecuteSelectedTransitionsAsync(parentProcessInstance, transitions)
                            .ConfigureAwait(false);
                    }
                    else
                    {
                        await _runtimeOwner
                            .SetProcessNewStatusAsync(parentProcessInstance, ProcessStatus.Idled)
                            .ConfigureAwait(false);
                    }
                }
            }
            catch (Exception exc)
            {
                // For unexpected errors, the parent is moved out of Running, either to its
                // activity's idled or finalized status or to Idled. The three expected exception
                // types skip this step.
                if (exc is not ImpossibleToSetStatusException
                    && exc is not ProcessNotFoundException
                    && exc is not StatusNotDefinedException)
                {
                    if (!string.IsNullOrEmpty(parentProcessInstance.CurrentActivityName))
                    {
                        await _runtimeOwner
                            .SetIdledOrFinalizedStatusAsync(parentProcessInstance,
                                parentProcessInstance.CurrentActivity!)
                            .ConfigureAwait(false);
                    }
                    else
                    {
                        await _runtimeOwner.SetProcessNewStatusAsync(parentProcessInstance, ProcessStatus.Idled)
                            .ConfigureAwait(false);
                    }
                }

                // The bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Copies filtered subprocess parameters into the parent wherever the parent has no
        /// parameter with that ordinal name, or holds it with a null value. For example, with
        /// parent A=null, B=5 and subprocess A=1, B=7, C=2, the parent ends with A=1, B=5, C=2.
        /// </summary>
        void OverwriteAllNullParameters(
            ProcessInstance parent,
            ProcessInstance subprocess,
            Func<ParameterDefinitionWithValue, bool> subprocessParametersFilter
        )
        {
            foreach (var parameter in subprocess.ProcessParameters.Where(subprocessParametersFilter))
            {
                // The clone keeps the parent from sharing a parameter object with the subprocess
                // that is about to be dropped.
                var newParameter = parameter.Clone();
                if (!parent.ProcessParameters.Any(p => p.Name.Equals(parameter.Name, StringComparison.Ordinal)))
                {
                    parent.AddParameter(newParameter);
                }
                else
                {
                    if (parent.GetParameter(parameter.Name).Value is null)
                    {
                        parent.AddParameter(newParameter);
                    }
                }
            }
        }

        (Dictionary<string, object?> parameters, List<string> persist, List<string> implicitParameters) GetParametersToOverwriteAllNull(
            ProcessInstance parent,
            ProcessInstance subprocess,
            Func<ParameterDefinitionWithValue, bool> subprocessParametersFilter
        )
        {
            // Selects the same parameters as OverwriteAllNullParameters but returns them as a
            // name-to-value dictionary. The extra lists record which chosen names have the
            // Persistence purpose and which are implicit. Nothing is written to the parent here.
            Dictionary<string, object?> parameters = new Dictionary<string, object?>();
            List<string> persist = new List<string>();
            List<string> implicitParameters = new List<string>();
            foreach (var parameter in subprocess.ProcessParameters.Where(subprocessParametersFilter))
            {
                // A parameter qualifies when the parent lacks it or holds it as null; a non-null
                // parent value is kept as it is.
                if (!parent.IsParameterExisting(parameter.Name) || parent.GetParameter(parameter.Name).Value is null)
                {
                    if (parameter.Purpose == ParameterPurpose.Persistence)
                    {
                        persist.Add(parameter.Name);
                    }

                    if (parameter.IsImplicit)
                    {
                        implicitParameters.Add(parameter.Name);
                    }

                    parameters.Add(parameter.Name, parameter.Value);
                }
            }

            return (parameters, persist, implicitParameters);
        }

        /// <summary>
        /// Copies every filtered subprocess parameter into the parent, replacing existing values.
        /// When the parent's old parameter is marked as existing in the database, the clone
        /// receives the same mark.
        /// </summary>
        void OverwriteAllParameters(
            ProcessInstance parent,
            ProcessInstance subprocess,
            Func<ParameterDefinitionWithValue, bool> subprocessParametersFilter
        )
        {
            foreach (var parameter in subprocess.ProcessParameters.Where(subprocessParametersFilter))
            {
                var newParameter = parameter.Clone();

                var old = parent.ProcessParameters.FirstOrDefault(p => p.Name.Equals(parameter.Name, StringComparison.Ordinal));
                if (old is not null && old.ExistsInDatabase)
                {
                    newParameter.MarkAsExistsInDatabase();
                }

                parent.AddParameter(newParameter);
            }
        }

        (Dictionary<string, object?> parameters, List<string> persist, List<string> implicitParameters) GetParametersToOverwriteAll(
            ProcessInstance subprocess,
            Func<ParameterDefinitionWithValue, bool> subprocessParametersFilter
        )
        {
            // Same output shape as GetParametersToOverwriteAllNull, but with no look at the
            // parent. Every filtered parameter is chosen; for example, subprocess A=1 and B=null
            // yields {A:1, B:null}.
            Dictionary<string, object?> parameters = new Dictionary<string, object?>();
            List<string> persist = new List<string>();
            List<string> implicitParameters = new List<string>();
            foreach (var parameter in subprocess.ProcessParameters.Where(subprocessParametersFilter))
            {
                if (parameter.Purpose == ParameterPurpose.Persistence)
                {
                    persist.Add(parameter.Name);
                }

                if (parameter.IsImplicit)
                {
                    implicitParameters.Add(parameter.Name);
                }

                parameters.Add(parameter.Name, parameter.Value);
            }

            return (parameters, persist, implicitParameters);
        }

        /// <summary>
        /// Removes the process and its descendants by way of the runtime's process tree.
        /// </summary>
        private async Task DropProcessAndItsSubprocessesAsync(ProcessInstance processInstance)
        {
            var processInstancesTree = await _runtimeOwner
                .GetProcessInstancesTreeAsync(processInstance)
                .ConfigureAwait(false);

            // If the process is not found in its own tree, the method returns without dropping
            // anything.
            var subprocess = processInstancesTree.GetNodeById(processInstance.ProcessId, true);
            if (subprocess is null)
            {
                return;
            }

            // Only the process's own id is passed; the tree is supplied alongside it, so the
            // runtime can drop the descendants with it.
            await _runtimeOwner.DropProcessesAsync(new List<Guid>() { processInstance.ProcessId },
                    processInstancesTree)
                .ConfigureAwait(false);
        }
    }
}
