/*
 * Runs one workflow runtime operation across many processes and returns a per-process outcome
 * instead of a single result. Each public method turns its input into a sequence of process ids,
 * gives BulkAggregateTask a factory that builds one deferred runtime call per id, and passes that
 * aggregate to RunAggregateTaskAsync. RunAggregateTaskAsync runs it with a parallelism limit and
 * either returns the id-to-BulkTaskResult dictionary or throws when any item failed. Overloads
 * that take objects rather than ids find each id's object again with First, so the input list is
 * materialized once and shared by every per-id call. The parallelism and throw-on-error settings
 * fall back to two settable properties that are read on every run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Subprocess;

namespace RenvoVio.Workflow.Core.Runtime.Bulk
{
    /// <summary>
    /// Bulk wrapper over WorkflowRuntime: each method here handles only fan-out and result
    /// collection, and WorkflowRuntime does the per-process work.
    /// </summary>
    internal class BulkApi : IBulkApi
    {
        /// <summary>
        /// Every per-id delegate built in this class calls into this one runtime instance.
        /// </summary>
        private readonly WorkflowRuntime _runtime;

        /// <summary>
        /// Used when a caller passes null for maxDegreeOfParallelism; it starts at the machine's
        /// logical processor count, so on an 8-processor host a bulk call runs with a limit of 8
        /// unless the caller or this property sets another value.
        /// </summary>
        public int DefaultMaxDegreeOfParallelism { get; set; } = System.Environment.ProcessorCount;

        public BulkApi(WorkflowRuntime runtime)
        {
            _runtime = runtime;
        }

        /// <summary>
        /// Used when a caller passes null for throwOnError; with false, failed items stay in the
        /// returned dictionary with their state and exception instead of becoming an
        /// AggregateException.
        /// </summary>
        public bool DefaultThrowOnError { get; set; } = false;

        /// <summary>
        /// Creates one instance per parameter object, keyed by that object's ProcessId.
        /// </summary>
        public async Task<Dictionary<Guid, BulkTaskResult<Empty>>> CreateInstanceAsync(
            IEnumerable<CreateInstanceParams> createInstanceParams, EventHandler<BulkTaskFinalizedEventArgs<Guid, Empty>>? taskFinalizedHandler = null,
            int? maxDegreeOfParallelism = null, bool? throwOnError = null, CancellationToken cancellationToken = default)
        {
            // Materialized once because the source is enumerated twice: once to project the ids
            // and again inside every per-id delegate to find that id's parameters; a lazy source
            // would be re-run on each lookup.
            var createInstanceParamsList = createInstanceParams.ToList();
            // The factory maps an id to a delegate instead of a started task, so no runtime call
            // begins until the aggregate task invokes it under its parallelism limit.
            var aggregateTask = new BulkAggregateTask<Guid, Empty>(createInstanceParamsList.Select(p => p.ProcessId),
                processId => async () =>
                {
                    // First scans the list from the start and returns the earliest parameter
                    // object with this ProcessId, so if two objects share an id, that id's call
                    // uses the first one.
                    await _runtime.CreateInstanceAsync(createInstanceParamsList.First(p => p.ProcessId == processId), cancellationToken)
                        .ConfigureAwait(false);
                    // The create call has no result of its own, so Empty.Instance gives each item
                    // a value that fits BulkTaskResult<Empty>.
                    return Empty.Instance;
                }, taskFinalizedHandler, cancellationToken);
            var result = await RunAggregateTaskAsync(aggregateTask, maxDegreeOfParallelism, throwOnError).ConfigureAwait(false);
            return result;
        }

        public async Task<Dictionary<Guid, BulkTaskResult<Empty>>> CreateInstanceAsync(IEnumerable<Guid> processIds,
            string schemaCode, EventHandler<BulkTaskFinalizedEventArgs<Guid, Empty>>? taskFinalizedHandler = null,
            int? maxDegreeOfParallelism = null, bool? throwOnError = null, CancellationToken cancellationToken = default)
        {
            // All ids are created with the same schemaCode; only the process id changes per item.
            var aggregateTask = new BulkAggregateTask<Guid, Empty>(processIds,
                processId => async () =>
                {
                    await _runtime.CreateInstanceAsync(schemaCode, processId, cancellationToken)
                        .ConfigureAwait(false);
                    return Empty.Instance;
                }, taskFinalizedHandler, cancellationToken);
            var result = await RunAggregateTaskAsync(aggregateTask, maxDegreeOfParallelism, throwOnError).ConfigureAwait(false);
            return result;
        }

        public async Task<Dictionary<Guid, BulkTaskResult<ProcessInstance>>> GetProcessInstanceAndFillProcessParametersAsync(
            IEnumerable<Guid> processIds,
            EventHandler<BulkTaskFinalizedEventArgs<Guid, ProcessInstance>>? taskFinalizedHandler = null,
            int? maxDegreeOfParallelism = null, bool? throwOnError = null, CancellationToken cancellationToken = default)
        {
            // The runtime call here receives no cancellation token; the token only goes to the
            // aggregate task.
            var aggregateTask = new BulkAggregateTask<Guid, ProcessInstance>(processIds,
                processId => async () => await _runtime.GetProcessInstanceAndFillProcessParametersAsync(processId),
                taskFinalizedHandler, cancellationToken);
            var result = await RunAggregateTaskAsync(aggregateTask, maxDegreeOfParallelism, throwOnError).ConfigureAwait(false);
            return result;
        }

        public async Task<Dictionary<Guid, BulkTaskResult<ProcessInstancesTree>>> GetProcessInstancesTreeAsync(
            IEnumerable<Guid> rootProcessIds, EventHandler<BulkTaskFinalizedEventArgs<Guid, ProcessInstancesTree>>? taskFinalizedHandler = null,
            int? maxDegreeOfParallelism = null, bool? throwOnError = null, CancellationToken cancellationToken = default)
        {
            var aggregateTask = new BulkAggregateTask<Guid, ProcessInstancesTree>(rootProcessIds,
                processId => async () => await _runtime.GetProcessInstancesTreeAsync(processId, cancellationToken), taskFinalizedHandler,
                cancellationToken);
            var result = await RunAggregateTaskAsync(aggregateTask, maxDegreeOfParallelism, throwOnError).ConfigureAwait(false);
            return result;
        }

        public async Task<Dictionary<Guid, BulkTaskResult<ProcessInstancesTree>>> GetProcessInstancesTreeAsync(
            IEnumerable<ProcessInstance> processInstances,
            EventHandler<BulkTaskFinalizedEventArgs<Guid, ProcessInstancesTree>>? taskFinalizedHandler = null,
            int? maxDegreeOfParallelism = null, bool? throwOnError = null, CancellationToken cancellationToken = default)
        {
            var processInstancesList = processInstances.ToList();
            // The delegate returns the runtime's Task directly rather than awaiting it, and the
            // instance is found again in the list by its ProcessId.
            var aggregateTask = new BulkAggregateTask<Guid, ProcessInstancesTree>(processInstancesList.Select(pi => pi.ProcessId),
                processId => () => _runtime.GetProcessInstancesTreeAsync(processInstancesList.First(pi => pi.ProcessId == processId), cancellationToken),
                taskFinalizedHandler, cancellationToken);
            var result = await RunAggregateTaskAsync(aggregateTask, maxDegreeOfParallelism, throwOnError).ConfigureAwait(false);
            return result;
        }

        public Task<Dictionary<Guid, BulkTaskResult<List<WorkflowCommand>>>> GetAvailableCommandsAsync(
            IEnumerable<ProcessInstance> processInstances, IEnumerable<string> identityIds, string? commandNameFilter = null,
            string? mainIdentityId = null, CultureInfo? culture = null, bool conditionCheck = false,
            EventHandler<BulkTaskFinalizedEventArgs<Guid, List<WorkflowCommand>>>? taskFinalizedHandler = null, int? maxDegreeOfParallelism = null,
            bool? throwOnError = null, CancellationToken cancellationToken = default)
        {
            var processInstancesList = processInstances.ToList();
            var aggregateTask = new BulkAggregateTask<Guid, List<WorkflowCommand>>(processInstancesList.Select(pi => pi.ProcessId),
                processId => async () =>
                {
                    // identityIds, commandNameFilter, mainIdentityId, culture and conditionCheck
                    // are the same for every instance; only the instance differs per item.
                    var commands = await _runtime.GetAvailableCommandsAsync(processInstancesList.First(pi => pi.ProcessId == processId), identityIds,
                        commandNameFilter,
                        mainIdentityId,
                        culture, conditionCheck, cancellationToken).ConfigureAwait(false);
                    // Copies the runtime's returned commands into a List so the value matches the
                    // List<WorkflowCommand> result type.
                    return commands.ToList();
                }, taskFinalizedHandler, cancellationToken);
            // Returns the aggregate task without awaiting it; because RunAggregateTaskAsync is
            // async, a failure or throwOnError exception reaches the caller when the returned task
            // is awaited.
            var result = RunAggregateTaskAsync(aggregateTask, maxDegreeOfParallelism, throwOnError);
            return result;
        }


        public Task<Dictionary<Guid, BulkTaskResult<List<WorkflowCommand>>>> GetAvailableCommandsAsync(
            IEnumerable<ProcessInstance> processInstances, string identityId,
            EventHandler<BulkTaskFinalizedEventArgs<Guid, List<WorkflowCommand>>>? taskFinalizedHandler = null, int? maxDegreeOfParallelism = null,
            bool? throwOnError = null, CancellationToken cancellationToken = default)
        {
            // Wraps the single identity in a one-element array and calls the full overload with no
            // name filter, no main identity, null culture and condition checking off.
            return GetAvailableCommandsAsync(processInstances, new[] {identityId}, null, null, null, false, taskFinalizedHandler,
                maxDegreeOfParallelism, throwOnError, cancellationToken);
        }

        public Task<Dictionary<Guid, BulkTaskResult<List<WorkflowCommand>>>> GetAvailableCommandsAsync(
            IEnumerable<Guid> processIds, IEnumerable<string> identityIds, string? commandNameFilter = null, string? mainIdentityId = null,
            CultureInfo? culture = null, bool conditionCheck = false, EventHandler<BulkTaskFinalizedEventArgs<Guid, List<WorkflowCommand>>>? taskFinalizedHandler = null,
            int? maxDegreeOfParallelism = null, bool? throwOnError = null, CancellationToken cancellationToken = default)
        {
            // Same fan-out as the instance-based overload, but the runtime receives the bare id.
            var aggregateTask = new BulkAggregateTask<Guid, List<WorkflowCommand>>(processIds,
                processId => async () =>
                {
                    var commands = await _runtime.GetAvailableCommandsAsync(processId, identityIds, commandNameFilter, mainIdentityId, culture,
                        conditionCheck, cancellationToken).ConfigureAwait(false);
                    return commands.ToList();
                }, taskFinalizedHandler, cancellationToken);
            var result = RunAggregateTaskAsync(aggregateTask, maxDegreeOfParallelism, throwOnError);
            return result;
        }

        public Task<Dictionary<Guid, BulkTaskResult<List<WorkflowCommand>>>> GetAvailableCommandsAsync(IEnumerable<Guid> processIds,
            string identityId, EventHandler<BulkTaskFinalizedEventArgs<Guid, List<WorkflowCommand>>>? taskFinalizedHandler = null,
            int? maxDegreeOfParallelism = null, bool? throwOnError = null, CancellationToken cancellationToken = default)
        {
            // Single-identity form for ids: wraps identityId in an array and turns off every
            // optional filter.
            return GetAvailableCommandsAsync(processIds, new[] {identityId}, null, null, null, false, taskFinalizedHandler, maxDegreeOfParallelism,
                throwOnError, cancellationToken);
        }


        public Task<Dictionary<Guid, BulkTaskResult<List<WorkflowCommand>>>> GetAvailableCommandsAsync(IEnumerable<Guid> processIds,
            string identityId, CultureInfo? culture, EventHandler<BulkTaskFinalizedEventArgs<Guid, List<WorkflowCommand>>>? taskFinalizedHandler = null,
            int? maxDegreeOfParallelism = null, bool? throwOnError = null, CancellationToken cancellationToken = default)
        {
            // Same as the previous overload except that the caller's culture is passed through.
            return GetAvailableCommandsAsync(processIds, new[] {identityId}, null, null, culture, false, taskFinalizedHandler,
                maxDegreeOfParallelism, throwOnError, cancellationToken);
        }

        public Task<Dictionary<Guid, BulkTaskResult<CommandExecutionResult>>> ExecuteCommandAsync(IEnumerable<WorkflowCommand> commands,
            string identityId, string? impersonatedIdentityId, bool checkRestrictions = false,
            EventHandler<BulkTaskFinalizedEventArgs<Guid, CommandExecutionResult>>? taskFinalizedHandler = null, int? maxDegreeOfParallelism = null,
            bool? throwOnError = null, CancellationToken cancellationToken = default)
        {
            var commandsList = commands.ToList();
            // Results are keyed by each command's ProcessId, so the command for an id is found
            // again with First over the materialized list.
            var aggregateTask = new BulkAggregateTask<Guid, CommandExecutionResult>(commandsList.Select(c => c.ProcessId),
                processId => async () =>
                {
                    // The runtime signature takes the cancellation token before checkRestrictions,
                    // so the argument order differs from this method's parameter order.
                    var result = await _runtime.ExecuteCommandAsync(commandsList.First(c => c.ProcessId == processId), identityId,
                        impersonatedIdentityId, cancellationToken,
                        checkRestrictions).ConfigureAwait(false);
                    return result;
                }, taskFinalizedHandler, cancellationToken);
            var result = RunAggregateTaskAsync(aggregateTask, maxDegreeOfParallelism, throwOnError);
            return result;
        }

        public Task<Dictionary<Guid, BulkTaskResult<CommandExecutionResult>>> ExecuteCommandWithRestrictionCheckAsync(
            IEnumerable<WorkflowCommand> commands, string identityId, string? impersonatedIdentityId,
            EventHandler<BulkTaskFinalizedEventArgs<Guid, CommandExecutionResult>>? taskFinalizedHandler = null, int? maxDegreeOfParallelism = null,
            bool? throwOnError = null, CancellationToken cancellationToken = default)
        {
            // Same as ExecuteCommandAsync with checkRestrictions forced to true.
            return ExecuteCommandAsync(commands, identityId, impersonatedIdentityId, true, taskFinalizedHandler, maxDegreeOfParallelism, throwOnError,
                cancellationToken);
        }

        [Obsolete(
            "Use UpdateSchemeIfObsoleteAsync(List<Guid> processIds, bool ignoreAutoSchemeUpdate = false, EventHandler<BulkTaskFinalizedEventArgs<Guid, Empty>>? taskFinalizedHandler = null, int? maxDegreeOfParallelism = null, bool? throwOnError = null, CancellationToken cancellationToken = default) instead.")]
        public Task<Dictionary<Guid, BulkTaskResult<Empty>>> UpdateSchemeIfObsoleteAsync(List<Guid> processIds, bool ignoreAutoSchemeUpdate,
            EventHandler<BulkTaskFinalizedEventArgs<Guid, Empty>>? taskFinalizedHandler = null, int? maxDegreeOfParallelism = null,
            bool? throwOnError = null, CancellationToken cancellationToken = default)
        {
            // Each id runs its own scheme-update call; ignoreAutoSchemeUpdate is shared by all of
            // them.
            var aggregateTask = new BulkAggregateTask<Guid, Empty>(processIds,
                processId => async () =>
                {
                    // No cancellation token reaches this runtime call; cancellation only affects
                    // the aggregate task.
                    await _runtime.UpdateSchemeIfObsoleteAsync(processId, ignoreAutoSchemeUpdate)
                        .ConfigureAwait(false);
                    return Empty.Instance;
                }, taskFinalizedHandler, cancellationToken);
            return RunAggregateTaskAsync(aggregateTask, maxDegreeOfParallelism, throwOnError);
        }

        public Task<Dictionary<Guid, BulkTaskResult<Empty>>> UpdateSchemeIfObsoleteAsync(List<Guid> processIds,
            EventHandler<BulkTaskFinalizedEventArgs<Guid, Empty>>? taskFinalizedHandler = null,
            int? maxDegreeOfParallelism = null, bool? throwOnError = null, CancellationToken cancellationToken = default)
        {
            // Calls the attributed overload with ignoreAutoSchemeUpdate false, so that overload
            // still does the work for both entry points.
            return UpdateSchemeIfObsoleteAsync(processIds, false, taskFinalizedHandler, maxDegreeOfParallelism, throwOnError, cancellationToken);
        }

        public Task<Dictionary<Guid, BulkTaskResult<Empty>>> DeleteInstanceAsync(List<Guid> processIds,
            EventHandler<BulkTaskFinalizedEventArgs<Guid, Empty>>? taskFinalizedHandler = null, int? maxDegreeOfParallelism = null,
            bool? throwOnError = null, CancellationToken cancellationToken = default)
        {
            var aggregateTask = new BulkAggregateTask<Guid, Empty>(processIds,
                processId => async () =>
                {
                    // Deletion returns nothing, so each successful item records Empty.Instance.
                    await _runtime.DeleteInstanceAsync(processId).ConfigureAwait(false);
                    return Empty.Instance;
                }, taskFinalizedHandler, cancellationToken);
            return RunAggregateTaskAsync(aggregateTask, maxDegreeOfParallelism, throwOnError);
        }

        public Task<Dictionary<Guid, BulkTaskResult<bool>>> IsProcessExistsAsync(List<Guid> processIds,
            EventHandler<BulkTaskFinalizedEventArgs<Guid, bool>>? taskFinalizedHandler = null, int? maxDegreeOfParallelism = null,
            bool? throwOnError = null, CancellationToken cancellationToken = default)
        {
            var aggregateTask = new BulkAggregateTask<Guid, bool>(processIds,
                processId => async () =>
                {
                    // Each id's BulkTaskResult carries the runtime's existence flag for that
                    // process.
                    var result = await _runtime.IsProcessExistsAsync(processId).ConfigureAwait(false);
                    return result;
                }, taskFinalizedHandler, cancellationToken);
            return RunAggregateTaskAsync(aggregateTask, maxDegreeOfParallelism, throwOnError);
        }

        /// <summary>
        /// Shared runner for every bulk method: it applies the defaults, waits for all items, and
        /// then decides whether to throw.
        /// </summary>
        private async Task<Dictionary<TId, BulkTaskResult<TResult>>> RunAggregateTaskAsync<TId, TResult>(
            BulkAggregateTask<TId, TResult> aggregateTask, int? maxDegreeOfParallelism = null, bool? throwOnError = null)
        {
            // Null arguments fall back to the properties at the moment of the run, so changing
            // DefaultMaxDegreeOfParallelism affects later calls but not one already running.
            var result = await aggregateTask.RunAsync(maxDegreeOfParallelism ?? DefaultMaxDegreeOfParallelism).ConfigureAwait(false);
            if (throwOnError ?? DefaultThrowOnError)
            {
                // The check runs only after RunAsync has returned the full dictionary. If any item
                // is Failed, the exception includes every result that carries an Exception,
                // whatever its State. For example, 10 ids with 2 failures throw an
                // AggregateException with those 2 inner exceptions, and the 8 successful results
                // never reach the caller.
                if (result.Any(pair => pair.Value.State == BulkTaskState.Failed))
                    throw new AggregateException(result.Values.Where(t => t.Exception != null).Select(t => t.Exception!));
            }

            // When throwing is off, or no item failed, the caller gets every id's state, value and
            // exception and can inspect each one.
            return result;
        }
    }
}
