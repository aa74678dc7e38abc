using System;
using System.Collections.Generic;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Bus;
using RenvoVio.Workflow.Core.Logging;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime.CodeAutocomplete;
using RenvoVio.Workflow.Core.Runtime.ServiceRunners;
using RenvoVio.Workflow.Core.Runtime.Settings;
using RenvoVio.Workflow.Core.Runtime.Shutdown;
using RenvoVio.Workflow.Core.Runtime.Timers;

namespace RenvoVio.Workflow.Core.Runtime
{
    /// <summary>
    /// The workflow engine: holds the persistence provider, the scheme builder and the registered
    /// providers and plugins, and runs process instances. Configured fluently, e.g.
    /// new WorkflowRuntime(id).WithPersistenceProvider(p).WithBuilder(b).WithPlugin(plugin).
    /// </summary>
    public sealed partial class WorkflowRuntime
    {
        /// <summary>
        /// The runtime starts as a single-server runtime with in-memory default settings; call
        /// AsMultiServer to change that.
        /// </summary>
        public WorkflowRuntime(Guid runtimeId)
        {
            Id = runtimeId.ToString();
            CodeAutocompleteProvider = new CodeAutocompleteProvider(() => Logger);
            AsSingleServer();
        }

        /// <summary>
        /// Runtime identifier as text. It keys the runtime record in persistence (multi-server
        /// status, restorer) and is written to every log entry as RuntimeId.
        /// </summary>
        public string Id { get; }

        public WorkflowRuntimeSettings Settings { get; } = new WorkflowRuntimeSettings();

        public IPersistenceProvider PersistenceProvider { get; private set; }

        public IWorkflowBuilder Builder { get; private set; }

        /// <summary>
        /// Created by WithPersistenceProvider, because it writes the final runtime status there.
        /// Null until a persistence provider is set.
        /// </summary>
        public IShutdownManager ShutdownManager { get; private set; }

        /// <summary>
        /// Null means timers are not processed by this runtime.
        /// </summary>
        public ITimerManager TimerManager { get; private set; }

        public IWorkflowServiceRunner WorkflowServiceRunner { get; private set; }

        public IWorkflowBus Bus { get; private set; } = new NullBus();

        /// <summary>
        /// Rule providers registered by WithRuleProvider and WithPlugin, per scheme or global.
        /// </summary>
        public AggregatingRuleProvider RuleProvider { get; } = new AggregatingRuleProvider();

        /// <summary>
        /// Action and condition providers registered by WithActionProvider and WithPlugin, per
        /// scheme or global.
        /// </summary>
        public AggregatingActionProvider ActionProvider { get; } = new AggregatingActionProvider();

        public AggregatingExternalParametersProvider ExternalParametersProvider { get; } = new AggregatingExternalParametersProvider();

        public AggregatingDesignerParameterFormatProvider DesignerParameterFormatProvider { get; } = new AggregatingDesignerParameterFormatProvider();

        public AggregatingDesignerAutocompleteProvider DesignerAutocompleteProvider { get; } = new AggregatingDesignerAutocompleteProvider();

        /// <summary>
        /// Translations of state, command and parameter names; null when none is configured, and
        /// then names are shown as written in the scheme.
        /// </summary>
        public ILocalizationProvider ExternalLocalization { get; private set; }

        /// <summary>
        /// Autocomplete for code actions in the designer. It logs through the current Logger.
        /// </summary>
        public ICodeAutocompleteProvider CodeAutocompleteProvider { get; }

        /// <summary>
        /// Engine log. Null disables every Log*IfLoggerExists call.
        /// </summary>
        public ILogger Logger { get; set; }

        /// <summary>
        /// Per-process execution log written by TryLogProcess. Null disables the process log.
        /// </summary>
        public IProcessLogProvider ProcessLogger { get; set; }

        /// <summary>
        /// Resolves an identity id to a display name (approval plugin). Null when the host does
        /// not provide one.
        /// </summary>
        public Func<string, Task<string>> GetUserByIdentityAsync { get; set; }

        /// <summary>
        /// Time of the last compilation of the global code actions in this runtime; the
        /// multi-server service timer recompiles when the stored change time is newer.
        /// </summary>
        public DateTime LastGlobalActionsCompilationTime { get; private set; }

        /// <summary>
        /// Current time in the runtime's time base: UTC when Settings.UseUtcDateTimeAsRuntimeTime
        /// is set, local time otherwise.
        /// </summary>
        public DateTime RuntimeDateTimeNow => Settings.UseUtcDateTimeAsRuntimeTime ? DateTime.UtcNow : DateTime.Now;

        /// <summary>
        /// Replaces the persistence provider and creates the shutdown manager over it. Call it
        /// before AsMultiServer.
        /// </summary>
        public WorkflowRuntime WithPersistenceProvider(IPersistenceProvider persistenceProvider)
        {
            PersistenceProvider = persistenceProvider ?? throw new ArgumentNullException(nameof(persistenceProvider));
            persistenceProvider.Init(this);
            ShutdownManager = new ShutdownManager(Id, this, persistenceProvider);
            return this;
        }

        /// <summary>
        /// The builder is bound to this runtime, which it needs to parse schemes and create
        /// process instances.
        /// </summary>
        public WorkflowRuntime WithBuilder(IWorkflowBuilder builder)
        {
            Builder = builder ?? throw new ArgumentNullException(nameof(builder));
            builder.Runtime = this;
            return this;
        }

        /// <summary>
        /// A null or empty scheme list registers the provider for all schemes.
        /// </summary>
        public WorkflowRuntime WithRuleProvider(IWorkflowRuleProvider ruleProvider, List<string> schemes = null)
        {
            RuleProvider.RegisterProvider(ruleProvider ?? throw new ArgumentNullException(nameof(ruleProvider)), schemes);
            return this;
        }

        public WorkflowRuntime WithActionProvider(IWorkflowActionProvider actionProvider, List<string> schemes = null)
        {
            ActionProvider.RegisterProvider(actionProvider ?? throw new ArgumentNullException(nameof(actionProvider)), schemes);
            return this;
        }

        public WorkflowRuntime WithExternalParametersProvider(IWorkflowExternalParametersProvider externalParametersProvider, List<string> schemes = null)
        {
            ExternalParametersProvider.RegisterProvider(externalParametersProvider ?? throw new ArgumentNullException(nameof(externalParametersProvider)), schemes);
            return this;
        }

        public WorkflowRuntime WithDesignerParameterFormatProvider(IDesignerParameterFormatProvider designerParameterFormatProvider, List<string> schemes = null)
        {
            DesignerParameterFormatProvider.RegisterProvider(designerParameterFormatProvider ?? throw new ArgumentNullException(nameof(designerParameterFormatProvider)), schemes);
            return this;
        }

        public WorkflowRuntime WithDesignerAutocompleteProvider(IDesignerAutocompleteProvider designerAutocompleteProvider, List<string> schemes = null)
        {
            DesignerAutocompleteProvider.RegisterProvider(designerAutocompleteProvider ?? throw new ArgumentNullException(nameof(designerAutocompleteProvider)), schemes);
            return this;
        }

        /// <summary>
        /// Replaces the localization provider; null removes it.
        /// </summary>
        public WorkflowRuntime WithLocalizationProvider(ILocalizationProvider localizationProvider)
        {
            ExternalLocalization = localizationProvider;
            return this;
        }

        public WorkflowRuntime WithBus(IWorkflowBus bus)
        {
            Bus = bus ?? throw new ArgumentNullException(nameof(bus));
            return this;
        }

        /// <summary>
        /// Replaces the timer manager chosen by AsSingleServer or AsMultiServer. Null turns timer
        /// processing off in this runtime.
        /// </summary>
        public WorkflowRuntime WithTimerManager(ITimerManager timerManager)
        {
            TimerManager = timerManager;
            return this;
        }

        /// <summary>
        /// Single-server mode with the given settings, kept in memory; null uses the defaults.
        /// </summary>
        public WorkflowRuntime AsSingleServer(SingleServerSettings settings = null)
        {
            return AsSingleServer(new InMemorySingleServerSettingsSource(settings ?? new SingleServerSettings()));
        }

        /// <summary>
        /// Single-server mode: this runtime alone restores processes and executes timers. The
        /// runner refuses to start when multi-server runtimes use the same storage.
        /// </summary>
        public WorkflowRuntime AsSingleServer(ISingleServerSettingsSource settingsSource)
        {
            if (settingsSource == null)
                throw new ArgumentNullException(nameof(settingsSource));

            WorkflowServiceRunner = new SingleServerServiceRunner(this, settingsSource);
            TimerManager = new SingleServerTimerManager(settingsSource);
            return this;
        }

        /// <summary>
        /// Multi-server mode with the given settings, kept in memory; null reads and stores the
        /// settings as a global parameter in persistence, shared by all runtimes.
        /// </summary>
        public WorkflowRuntime AsMultiServer(MultiServerSettings settings = null)
        {
            return AsMultiServer(settings == null
                ? new DefaultMultiServerSettingsSource(this)
                : new InMemoryMultiServerSettingsSource(settings));
        }

        /// <summary>
        /// Multi-server mode: runtimes over one storage share timers and restore each other's
        /// processes. Needs the persistence provider, because the runner registers its alive and
        /// service timers with the shutdown manager here.
        /// </summary>
        public WorkflowRuntime AsMultiServer(IMultiServerSettingsSource settingsSource)
        {
            if (settingsSource == null)
                throw new ArgumentNullException(nameof(settingsSource));

            if (ShutdownManager == null)
                throw new InvalidOperationException($"Call {nameof(WithPersistenceProvider)} before {nameof(AsMultiServer)}.");

            WorkflowServiceRunner = new MultiServerServiceRunner(this, settingsSource);
            TimerManager = new MultiServerTimeManager(settingsSource);
            return this;
        }
    }
}
