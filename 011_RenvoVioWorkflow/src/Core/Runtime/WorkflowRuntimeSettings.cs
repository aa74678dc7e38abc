using System;
using System.Globalization;

namespace RenvoVio.Workflow.Core.Runtime
{
    public sealed class WorkflowRuntimeSettings
    {
        /// <summary>
        /// Executors are used to resolve actors, conditions and functions.
        /// This property specifies the order in which the executors will be used for search.
        /// </summary>
        public ExecutionSearchOrder ExecutionSearchOrder { get; set; }

        /// <summary>
        /// Automatically update the scheme when <see cref="WorkflowRuntime.GetAvailableCommandsAsync(System.Guid, string, CancellationToken)"/> is called.
        /// </summary>
        public bool IsAutoUpdateSchemeBeforeGetAvailableCommands { get; set; }

        /// <summary>
        /// This culture is used when processing the scheme.
        /// </summary>
        public CultureInfo SchemeParsingCulture { get; set; }

        /// <summary>
        /// Whether to use UTC time as the runtime time.
        /// Runtime time is used in workflow logic (timers, information about execution time of activities), as well as when saving information to the database.
        /// </summary>
        public bool UseUtcDateTimeAsRuntimeTime { get; set; }

        /// <summary>
        /// Defines how to handle the CancellationToken that is passed to the runtime method from the user's code.
        /// </summary>
        public CancellationTokenHandling CancellationTokenHandling { get; set; }

        /// <summary>
        /// Number of attempts to execute requests to the <see cref="IPersistenceProvider"/>.
        /// </summary>
        public int PersistenceProviderQueryRetries { get; set; }

        /// <summary>
        /// The interval between attempts to execute the request to the <see cref="IPersistenceProvider"/>.
        /// </summary>
        public TimeSpan PersistenceProviderQueryRetryDelay { get; set; }

        /// <summary>
        /// Specifies the number of allowed automatic activity transitions in the <see cref="ProcessInstance.ProcessLoop"/> loop.
        /// </summary>
        public long MaxNumberOfPerformedActivities { get; set; }

        /// <summary>
        /// Specifies the number of allowed automatic activity transitions before enter to the <see cref="ProcessInstance.ProcessLoop"/> loop.
        /// </summary>
        public int MaxPreExecutionTransitions { get; set; }

        /// <summary>
        /// Number of milliseconds to wait for the license verification.
        /// </summary>
        /// <remarks>
        /// A semaphore is used to perform the license verification, and this property specifies the timeout for waiting to enter the semaphore. 
        /// </remarks>
        public int LicenseSemaphoreTimeout { get; set; }

        /// <summary>
        /// Number of milliseconds to wait for the completion of the child process before continuing execution of the parent process.
        /// </summary>
        public int ParentProcessIdledWaitTimeout { get; set; }
        
        /// <summary>
        /// Disables the multiple processing of an ActivityChanged event for a single process instance within a single runtime.
        /// </summary>
        public bool DisableMultipleProcessActivityChanged { get; set; }

        /// <summary>
        /// Defines the maximum number of retries when trying to find a process instance.
        /// During the retry process, the locking process instance is periodically checked for lock release.
        /// </summary>
        public int ProcessExistenceCheckIterationsCount { get; set; }
        
        /// <summary>
        /// Specifies the page size used when loading the process history into the designer.
        /// If the history is larger, clicking on "Show more..." in the designer will display more records.
        /// </summary>
        /// <remarks>
        /// If the value is 0, all records will be loaded at once.
        /// </remarks>
        public int DesignerProcessHistoryPageSize { get; set; }

        /// <summary>
        /// Defines the behavior when creating subprocesses from a parent process.
        /// If true, it emulates the initialization behavior and queuing of subprocesses identical to version 9.14.6.
        /// If false the creation of subprocesses of the parent is changed - first all subprocesses are initialized/created, based on parameters (mappings)
        /// and only then queued/run.
        /// </summary>
        /// <remarks>
        /// Versions prior to 9.14.6 of the core/designer were unable to correctly initialize subprocesses in some cases, such as nested subprocesses.
        /// That is, all subprocesses were initialized in the context of the parent process first (at the same time), and only then were they queued/run.
        /// There could be competitive writes to the subprocess data key-value dictionary, which could result in an inaccurate filling of the dictionary
        /// for the child process (bugs 9096, for example). 
        /// </remarks>
        public bool ObsoleteSubprocessParametersInitializationBehavior { get; set; }

        /// <summary>
        /// Defaults apply to every runtime that does not override them; timeouts here are in
        /// milliseconds, and the retry delay is a TimeSpan.
        /// </summary>
        public WorkflowRuntimeSettings()
        {
            // Search executors locally first, then globally, then through the provider, as the
            // enum name states.
            ExecutionSearchOrder = ExecutionSearchOrder.LocalGlobalProvider;
            IsAutoUpdateSchemeBeforeGetAvailableCommands = false;
            UseUtcDateTimeAsRuntimeTime = false;
            // The invariant culture keeps scheme parsing independent of the host machine's
            // regional settings.
            SchemeParsingCulture = CultureInfo.InvariantCulture;
            // By default a caller's CancellationToken is ignored, so a user cancel does not
            // interrupt runtime work.
            CancellationTokenHandling = CancellationTokenHandling.Ignore;
            // Three attempts with 100 ms between them means a failing persistence query gives up
            // after roughly 200 ms of waiting.
            PersistenceProviderQueryRetries = 3;
            PersistenceProviderQueryRetryDelay = TimeSpan.FromMilliseconds(100);
            // long.MaxValue leaves the process loop effectively unbounded unless a caller sets a
            // limit.
            MaxNumberOfPerformedActivities = long.MaxValue;
            // Caps transitions before the loop so a cycle of automatic transitions cannot spin
            // forever before execution starts.
            MaxPreExecutionTransitions = 100;
            // 10 * 1000 gives 10 seconds.
            LicenseSemaphoreTimeout = 10 * 1000;
            // 30 * 1000 gives 30 seconds to wait for a child process before the parent continues.
            ParentProcessIdledWaitTimeout = 30 * 1000;
            DisableMultipleProcessActivityChanged = false;
            ProcessExistenceCheckIterationsCount = 100;
            // Zero would load the whole history at once; 10 shows ten records per page.
            DesignerProcessHistoryPageSize = 10;
            // False selects the newer order, where all subprocesses are initialized first and only
            // then queued.
            ObsoleteSubprocessParametersInitializationBehavior = false;
        }
    }
}
