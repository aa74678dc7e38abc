/*
 * Declares the bulk runtime operations. Each method takes a set of processes, given as ids, loaded
 * instances, commands or creation parameters, and returns a dictionary keyed by Guid whose
 * BulkTaskResult carries that process's value. Operations with nothing to return use Empty as the
 * value type. Every method also takes an optional taskFinalizedHandler, raised with
 * BulkTaskFinalizedEventArgs keyed by Guid, plus nullable parallelism and error options and a
 * cancellation token. Overloads of one operation differ only in how the processes and identities
 * are given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Subprocess;

namespace RenvoVio.Workflow.Core.Runtime.Bulk
{
    /// <summary>
    /// Runtime operations over many processes at once (WorkflowRuntime.Bulk). Each call returns the
    /// outcome per process id; up to maxDegreeOfParallelism operations run at a time, and with
    /// throwOnError a failure of any of them throws an AggregateException after all have finished.
    /// A null maxDegreeOfParallelism or throwOnError takes the default below.
    /// </summary>
    public interface IBulkApi
    {
        /// <summary>
        /// Parallelism used when a call passes null; the number of logical processors at first.
        /// </summary>
        int DefaultMaxDegreeOfParallelism { get; set; }

        /// <summary>
        /// Error behaviour used when a call passes null; false reports failures only in the result.
        /// </summary>
        bool DefaultThrowOnError { get; set; }

        /// <summary>
        /// Creates instances from a set of CreateInstanceParams. The value type is Empty, so an
        /// entry of the returned dictionary tells only how the creation of that process ended.
        /// </summary>
        Task<Dictionary<Guid, BulkTaskResult<Empty>>> CreateInstanceAsync(
            IEnumerable<CreateInstanceParams> createInstanceParams, EventHandler<BulkTaskFinalizedEventArgs<Guid, Empty>>? taskFinalizedHandler = null,
            int? maxDegreeOfParallelism = null, bool? throwOnError = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Creates one instance of the scheme for each process id.
        /// </summary>
        Task<Dictionary<Guid, BulkTaskResult<Empty>>> CreateInstanceAsync(IEnumerable<Guid> processIds,
            string schemaCode, EventHandler<BulkTaskFinalizedEventArgs<Guid, Empty>>? taskFinalizedHandler = null,
            int? maxDegreeOfParallelism = null, bool? throwOnError = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// The value for each id is the loaded ProcessInstance, so a caller reads the instance from
        /// the result instead of loading it again.
        /// </summary>
        Task<Dictionary<Guid, BulkTaskResult<ProcessInstance>>> GetProcessInstanceAndFillProcessParametersAsync(
            IEnumerable<Guid> processIds,
            EventHandler<BulkTaskFinalizedEventArgs<Guid, ProcessInstance>>? taskFinalizedHandler = null,
            int? maxDegreeOfParallelism = null, bool? throwOnError = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Builds the instances tree for each root process id. The dictionary is keyed by those
        /// root ids.
        /// </summary>
        Task<Dictionary<Guid, BulkTaskResult<ProcessInstancesTree>>> GetProcessInstancesTreeAsync(
            IEnumerable<Guid> rootProcessIds, EventHandler<BulkTaskFinalizedEventArgs<Guid, ProcessInstancesTree>>? taskFinalizedHandler = null,
            int? maxDegreeOfParallelism = null, bool? throwOnError = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Same operation as the id overload, but it starts from instances that are already loaded.
        /// The result is still keyed by Guid.
        /// </summary>
        Task<Dictionary<Guid, BulkTaskResult<ProcessInstancesTree>>> GetProcessInstancesTreeAsync(
            IEnumerable<ProcessInstance> processInstances,
            EventHandler<BulkTaskFinalizedEventArgs<Guid, ProcessInstancesTree>>? taskFinalizedHandler = null,
            int? maxDegreeOfParallelism = null, bool? throwOnError = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// This is the fullest overload for loaded instances. It takes several identities, an
        /// optional command name filter, a main identity and a culture. conditionCheck defaults to
        /// false, and with false the conditions of the commands are not checked.
        /// </summary>
        Task<Dictionary<Guid, BulkTaskResult<List<WorkflowCommand>>>> GetAvailableCommandsAsync(
            IEnumerable<ProcessInstance> processInstances, IEnumerable<string> identityIds, string? commandNameFilter = null,
            string? mainIdentityId = null, CultureInfo? culture = null, bool conditionCheck = false,
            EventHandler<BulkTaskFinalizedEventArgs<Guid, List<WorkflowCommand>>>? taskFinalizedHandler = null, int? maxDegreeOfParallelism = null,
            bool? throwOnError = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Takes a single identity. It offers no filter, culture or conditionCheck, so those
        /// options are available only through the overload above.
        /// </summary>
        Task<Dictionary<Guid, BulkTaskResult<List<WorkflowCommand>>>> GetAvailableCommandsAsync(
            IEnumerable<ProcessInstance> processInstances, string identityId,
            EventHandler<BulkTaskFinalizedEventArgs<Guid, List<WorkflowCommand>>>? taskFinalizedHandler = null, int? maxDegreeOfParallelism = null,
            bool? throwOnError = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Counterpart of the instance overload that takes process ids, with the same filter,
        /// identity, culture and conditionCheck parameters and the same defaults.
        /// </summary>
        Task<Dictionary<Guid, BulkTaskResult<List<WorkflowCommand>>>> GetAvailableCommandsAsync(
            IEnumerable<Guid> processIds, IEnumerable<string> identityIds, string? commandNameFilter = null, string? mainIdentityId = null,
            CultureInfo? culture = null, bool conditionCheck = false, EventHandler<BulkTaskFinalizedEventArgs<Guid, List<WorkflowCommand>>>? taskFinalizedHandler = null,
            int? maxDegreeOfParallelism = null, bool? throwOnError = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Process-id form with a single identity and none of the optional filters.
        /// </summary>
        Task<Dictionary<Guid, BulkTaskResult<List<WorkflowCommand>>>> GetAvailableCommandsAsync(IEnumerable<Guid> processIds,
            string identityId, EventHandler<BulkTaskFinalizedEventArgs<Guid, List<WorkflowCommand>>>? taskFinalizedHandler = null,
            int? maxDegreeOfParallelism = null, bool? throwOnError = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Same as the single-identity id overload, with a culture added. Both overloads end with
        /// the same optional parameters.
        /// </summary>
        Task<Dictionary<Guid, BulkTaskResult<List<WorkflowCommand>>>> GetAvailableCommandsAsync(IEnumerable<Guid> processIds,
            string identityId, CultureInfo? culture, EventHandler<BulkTaskFinalizedEventArgs<Guid, List<WorkflowCommand>>>? taskFinalizedHandler = null,
            int? maxDegreeOfParallelism = null, bool? throwOnError = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Executes each command in its process; only the first command of a process is executed.
        /// </summary>
        Task<Dictionary<Guid, BulkTaskResult<CommandExecutionResult>>> ExecuteCommandAsync(IEnumerable<WorkflowCommand> commands,
            string identityId, string? impersonatedIdentityId, bool checkRestrictions = false,
            EventHandler<BulkTaskFinalizedEventArgs<Guid, CommandExecutionResult>>? taskFinalizedHandler = null, int? maxDegreeOfParallelism = null,
            bool? throwOnError = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Takes the same commands and identities as ExecuteCommandAsync but has no
        /// checkRestrictions flag. The result is keyed by Guid, one entry per process.
        /// </summary>
        Task<Dictionary<Guid, BulkTaskResult<CommandExecutionResult>>> ExecuteCommandWithRestrictionCheckAsync(
            IEnumerable<WorkflowCommand> commands, string identityId, string? impersonatedIdentityId,
            EventHandler<BulkTaskFinalizedEventArgs<Guid, CommandExecutionResult>>? taskFinalizedHandler = null, int? maxDegreeOfParallelism = null,
            bool? throwOnError = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Marked obsolete, so any call that still passes ignoreAutoSchemeUpdate binds to this
        /// overload and gets a compiler warning. Calls that give only the ids and the optional
        /// arguments bind to the overload below.
        /// </summary>
        [Obsolete(
            "Use UpdateSchemeIfObsoleteAsync(List<Guid> processIds, bool ignoreAutoSchemeUpdate = false, EventHandler<BulkTaskFinalizedEventArgs<Guid, Empty>>? taskFinalizedHandler = null, int? maxDegreeOfParallelism = null, bool? throwOnError = null, CancellationToken cancellationToken = default) instead.")]
        Task<Dictionary<Guid, BulkTaskResult<Empty>>> UpdateSchemeIfObsoleteAsync(List<Guid> processIds, bool ignoreAutoSchemeUpdate,
            EventHandler<BulkTaskFinalizedEventArgs<Guid, Empty>>? taskFinalizedHandler = null, int? maxDegreeOfParallelism = null,
            bool? throwOnError = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Updates the scheme of each listed process. The value type is Empty, so each entry
        /// reports only how the update of that process ended.
        /// </summary>
        Task<Dictionary<Guid, BulkTaskResult<Empty>>> UpdateSchemeIfObsoleteAsync(List<Guid> processIds,
            EventHandler<BulkTaskFinalizedEventArgs<Guid, Empty>>? taskFinalizedHandler = null,
            int? maxDegreeOfParallelism = null, bool? throwOnError = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Deletes the listed instances. The value type is Empty, so each entry reports only how
        /// the deletion of that process ended.
        /// </summary>
        Task<Dictionary<Guid, BulkTaskResult<Empty>>> DeleteInstanceAsync(List<Guid> processIds,
            EventHandler<BulkTaskFinalizedEventArgs<Guid, Empty>>? taskFinalizedHandler = null, int? maxDegreeOfParallelism = null,
            bool? throwOnError = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// The bool value of each entry holds the existence answer for that process id.
        /// </summary>
        Task<Dictionary<Guid, BulkTaskResult<bool>>> IsProcessExistsAsync(List<Guid> processIds,
            EventHandler<BulkTaskFinalizedEventArgs<Guid, bool>>? taskFinalizedHandler = null, int? maxDegreeOfParallelism = null,
            bool? throwOnError = null, CancellationToken cancellationToken = default);
    }
}
