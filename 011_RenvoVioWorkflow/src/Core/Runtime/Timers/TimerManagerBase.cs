/*
 * Clears and re-registers the stored timers of a process instance for its current activity, and
 * leaves starting, stopping and multi-server support to subclasses. ClearAndRegisterTimersAsync
 * finds this instance's node in the process tree. It then clears stored timers, keeping those
 * flagged NotOverrideIfExists off the clear's list, and registers a next execution date for each
 * timer transition. Both steps treat fork-start transitions whose subprocess already exists as a
 * child in the tree specially: such a timer is cleared and not registered again. _runtime is read
 * by every non-abstract method here but never assigned in this class, so a subclass has to set it
 * before these calls.
 */
using RenvoVio.Workflow.Core.CodeActions;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Subprocess;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Core.Runtime.Timers
{
    /// <summary>
    /// Base timer manager.
    /// </summary>
    internal abstract class TimerManagerBase : ITimerManager
    {
        /// <summary>
        /// The runtime.
        /// </summary>
        protected WorkflowRuntime _runtime;

        /// <inheritdoc />
        public abstract void Init(WorkflowRuntime runtime);

        /// <inheritdoc />
        public abstract Task StartAsync();

        /// <inheritdoc />
        public abstract Task StopAsync();

        /// <inheritdoc />
        public abstract bool IsSupportsMultiServer { get; }

        /// <inheritdoc />
        public async Task ClearAndRegisterTimersAsync(ProcessInstance processInstance)
        {
            // The tree is fetched once and narrowed to this instance's node, so the clear and
            // register steps both compare subprocess names against this instance's own children.
            var tree = (await _runtime.GetProcessInstancesTreeAsync(processInstance).ConfigureAwait(false)).GetNodeById(processInstance.ProcessId);
            // Clearing runs before registering so that the dates written by the register step are
            // not removed by this clear.
            await ClearTimersAsync(processInstance, tree).ConfigureAwait(false);
            await RegisterTimersAsync(processInstance, tree).ConfigureAwait(false);
        }

        private async Task RegisterTimersAsync(ProcessInstance processInstance, ProcessInstancesTree tree)
        {
            // Only transitions leaving the current activity that carry a timer definition are
            // candidates for registration.
            var possiblyRegisteredTransitions = processInstance.ProcessScheme
                .GetTimerTransitionForActivity(processInstance.CurrentActivity)
                .Where(t => t.Trigger.Timer != null)
                .ToList();

            // Example: transitions A (plain timer), B (fork start whose subprocess already exists
            // as a child) and C give [B] here, so only the timers of A and C are registered.
            var ignoredTransitions = await GetUsedToCreateSubprocessesTransitionNamesAsync(processInstance, tree, possiblyRegisteredTransitions).ConfigureAwait(false);

            var timersToRegister = possiblyRegisteredTransitions
                .Where(t => !ignoredTransitions.Contains(t.Name))
                .Select(t => t.Trigger.Timer)
                .ToList();

            if (!timersToRegister.Any()) return;

            await RegisterTimersAsync(processInstance, timersToRegister).ConfigureAwait(false);
        }

        private async Task RegisterTimersAsync(ProcessInstance processInstance, List<TimerDefinition> timersToRegister)
        {
            // All dates are computed first and written in a second pass, so a failing date
            // calculation stops the method before any timer of this batch is persisted.
            List<Tuple<TimerDefinition, DateTime?>> timersWithDate = new List<Tuple<TimerDefinition, DateTime?>>();
            foreach (var timer in timersToRegister)
            {
                DateTime? date = await _runtime.GetNextExecutionDateTimeAsync(timer, processInstance).ConfigureAwait(false);
                timersWithDate.Add(new Tuple<TimerDefinition, DateTime?>(timer, date));
            }

            foreach (var timer in timersWithDate)
            {
                // A timer with no next execution date is not persisted; the tenant id and the
                // NotOverrideIfExists flag are passed on to the persistence provider.
                if (timer.Item2.HasValue)
                {
                    await _runtime.PersistenceProvider.RegisterTimerAsync(processInstance.ProcessId,
                        processInstance.RootProcessId,
                        timer.Item1.Name,
                        timer.Item2.Value,
                        processInstance.TenantId,
                        timer.Item1.NotOverrideIfExists).ConfigureAwait(false);
                }
            }
        }

        private async Task ClearTimersAsync(ProcessInstance processInstance, ProcessInstancesTree tree)
        {
            // Only timers flagged NotOverrideIfExists can end up on the list handed to the clear
            // call as names to ignore.
            var possiblyIgnoredTransitions = processInstance.ProcessScheme
                .GetTimerTransitionForActivity(processInstance.CurrentActivity)
                .Where(t => t.Trigger.Timer != null && t.Trigger.Timer.NotOverrideIfExists).ToList();

            // Holds the fork-start transitions among these whose subprocess already exists; they
            // are removed from the ignore list, so their timers are cleared like the rest.
            var notIgnoredTransitions = await GetUsedToCreateSubprocessesTransitionNamesAsync(processInstance, tree, possiblyIgnoredTransitions).ConfigureAwait(false);

            // Example: NotOverrideIfExists timers B (fork start, subprocess exists) and C give an
            // ignore list of [C].
            var timersIgnoreList = possiblyIgnoredTransitions
                .Where(t => !notIgnoredTransitions.Contains(t.Name))
                .Select(t => t.Trigger.Timer.Name)
                .ToList();

            // The clear call is retried with the runtime's configured retry count and delay, and
            // the default checker decides which failures may be retried.
            await RetryExtensions.RetryWithDefaultRetryAllowedChecker(
                    async () =>
                    {
                        await _runtime.PersistenceProvider.ClearTimersAsync(processInstance.ProcessId, timersIgnoreList).ConfigureAwait(false);
                    },
                    _runtime.Settings.PersistenceProviderQueryRetries,
                    _runtime.Settings.PersistenceProviderQueryRetryDelay)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the names of the given fork-start transitions whose subprocess name, evaluated
        /// for this instance, matches a child of the tree node. Other transitions never appear in
        /// the result, and an empty input gives an empty list.
        /// </summary>
        private async Task<List<string>> GetUsedToCreateSubprocessesTransitionNamesAsync(
            ProcessInstance processInstance,
            ProcessInstancesTree tree,
            List<TransitionDefinition> possiblyIgnoredTransitions)
        {
            var ignoredTransitionNames = new List<string>();
            // The name getter is built only when a fork start is present; once built, only fork
            // start transitions in the list are checked.
            if (possiblyIgnoredTransitions.Any(t => t.ForkType == TransitionForkType.ForkStart))
            {
                var subprocessNameGetter = await ExpressionsUtils.GeSubprocessNameGetterInvokerAsync(_runtime, processInstance.ProcessScheme).ConfigureAwait(false);
                foreach (var transition in possiblyIgnoredTransitions.Where(t => t.ForkType == TransitionForkType.ForkStart))
                {
                    var subprocessName = await subprocessNameGetter.GetSubprocessNameAsync(transition, processInstance).ConfigureAwait(false);
                    if (tree.HaveChildWithName(subprocessName))
                    {
                        ignoredTransitionNames.Add(transition.Name);
                    }
                }
            }

            return ignoredTransitionNames;
        }
    }
}
