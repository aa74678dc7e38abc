/*
 * Turns stored or freshly generated workflow schemes into parsed, prepared process definitions and
 * creates process and subprocess instances from them. A persistence provider supplies scheme
 * media, the parser turns them into definitions, and an optional cache keyed by scheme id lets
 * repeated lookups share one prepared definition. New schemes pass through an ordered chain of
 * build steps; the first failing step stops the chain and its errors are reported under that
 * step's name. Runtime, Generator, Parser and the persistence provider must all be set before the
 * methods that use them run, or those methods throw InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Cache;
using RenvoVio.Workflow.Core.CodeActions;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Generator;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Subprocess;

namespace RenvoVio.Workflow.Core.Builder
{
    public sealed class WorkflowBuilder<TSchemeMedium> : IWorkflowBuilder
        where TSchemeMedium : class
    {
        /// <summary>
        /// Keys set the run order, since a SortedDictionary enumerates in ascending order:
        /// before-system steps sit near int.MinValue, system steps use 0 to 9999, and after-system
        /// steps start at BuildStepLimit. Adding an order that is already taken throws
        /// ArgumentException from SortedDictionary.Add.
        /// </summary>
        private readonly SortedDictionary<int, BuildStep> _buildSteps =
            new SortedDictionary<int, BuildStep>();

        /// <summary>
        /// Read through Runtime or GetRuntimeOrThrow; it stays null until assigned, and every
        /// method that parses or creates instances depends on it.
        /// </summary>
        private WorkflowRuntime _runtime;

        public WorkflowRuntime Runtime
        {
            get => _runtime ?? throw new InvalidOperationException("Runtime is not initialized.");
            // Null is refused here, so once it is set the runtime can only be replaced by another
            // runtime, never cleared.
            set => _runtime = value ?? throw new ArgumentNullException(nameof(value));
        }

        /// <summary>
        /// These three collaborators are not checked at assignment; a null only surfaces when a
        /// method reaches the matching GetXOrThrow helper.
        /// </summary>
        internal IWorkflowGenerator<TSchemeMedium> Generator;
        internal IWorkflowParser<TSchemeMedium> Parser;
        internal ISchemePersistenceProvider<TSchemeMedium> SchemePersistenceProvider;

        /// <summary>
        /// Both must be set for the cache to be used: SetCache(null) sets the flag but leaves
        /// _cache null, so lookups fall back to parsing.
        /// </summary>
        private bool _haveCache;
        private IParsedProcessCache _cache;

        /// <summary>
        /// Boundary between system and after-system keys, and the exclusive upper limit for system
        /// step orders.
        /// </summary>
        private const int BuildStepLimit = 10000;

        /// <summary>
        /// Registers no build steps and leaves all collaborators null; they must be assigned before
        /// use, and without steps CreateNewSchemeAsync saves the generated scheme unbuilt.
        /// </summary>
        internal WorkflowBuilder()
        {
        }

        private WorkflowRuntime GetRuntimeOrThrow() =>
            _runtime ?? throw new InvalidOperationException("Runtime is not initialized.");

        private IWorkflowGenerator<TSchemeMedium> GetGeneratorOrThrow() =>
            Generator ?? throw new InvalidOperationException("Generator is not initialized.");

        private IWorkflowParser<TSchemeMedium> GetParserOrThrow() =>
            Parser ?? throw new InvalidOperationException("Parser is not initialized.");

        private ISchemePersistenceProvider<TSchemeMedium> GetSchemePersistenceProviderOrThrow() =>
            SchemePersistenceProvider ?? throw new InvalidOperationException("SchemePersistenceProvider is not initialized.");

        /// <summary>
        /// The collaborators are stored without null checks. Registering through
        /// AddSystemBuildStepAtTheEnd with the defaults puts the inline step at key 0 on an empty
        /// list.
        /// </summary>
        public WorkflowBuilder(IWorkflowGenerator<TSchemeMedium> generator,
            IWorkflowParser<TSchemeMedium> parser,
            ISchemePersistenceProvider<TSchemeMedium> schemePersistenceProvider)
        {
            Generator = generator;
            Parser = parser;
            SchemePersistenceProvider = schemePersistenceProvider;
            // Default system step: inline activities are expanded before every other step.
            AddSystemBuildStepAtTheEnd(new InlineActivitiesStep());
        }

        /// <summary>
        /// Looks up by id only; unlike the code-based overload, a missing scheme is not generated
        /// here.
        /// </summary>
        public async Task<ProcessDefinition> GetProcessSchemeAsync(Guid schemeId)
        {
            var persistenceProvider = GetSchemePersistenceProviderOrThrow();
            var schemeDefinition = await persistenceProvider.GetProcessSchemeBySchemeIdAsync(schemeId).ConfigureAwait(false);
            return GetProcessDefinition(schemeDefinition);
        }

        /// <summary>
        /// When the provider throws SchemeNotFoundException, a scheme is generated, built and saved
        /// under this code, so a read can create and persist a new scheme.
        /// </summary>
        public async Task<ProcessDefinition> GetProcessSchemeAsync(string schemeCode, string tenantId = null)
        {
            var persistenceProvider = GetSchemePersistenceProviderOrThrow();
            try
            {
                var schemeDefinition = await persistenceProvider.GetProcessSchemeWithParametersAsync(schemeCode, null, true, tenantId).ConfigureAwait(false);
                return GetProcessDefinition(schemeDefinition);
            }
            catch (SchemeNotFoundException)
            {
                var schemeDefinition = await CreateNewSchemeAsync(schemeCode, tenantId).ConfigureAwait(false);
                return GetProcessDefinition(schemeDefinition);
            }
        }

        /// <summary>
        /// Same lookup-or-generate path as GetProcessSchemeAsync(string); the instance is bound to
        /// the stored scheme's id and obsolete flag.
        /// </summary>
        public async Task<ProcessInstance> CreateNewProcessAsync(Guid processId, string schemeCode, string tenantId)
        {
            var runtime = GetRuntimeOrThrow();
            var persistenceProvider = GetSchemePersistenceProviderOrThrow();
            SchemeDefinition<TSchemeMedium> schemeDefinition;
            try
            {
                schemeDefinition =
                    await persistenceProvider.GetProcessSchemeWithParametersAsync(schemeCode, null, true, tenantId).ConfigureAwait(false);
            }
            catch (SchemeNotFoundException)
            {
                schemeDefinition = await CreateNewSchemeAsync(schemeCode, tenantId).ConfigureAwait(false);
            }

            var schemeId = schemeDefinition.Id;

            var processDefinition = GetProcessDefinition(schemeDefinition);
            var processInstance = ProcessInstance.Create(runtime, schemeId, processId, processDefinition, isObsolete: schemeDefinition.IsObsolete, tenantId: tenantId);
            // A top-level process is its own root; subprocesses instead inherit the parent's
            // RootProcessId.
            processInstance.RootProcessId = processInstance.ProcessId;
            return processInstance;
        }

        /// <summary>
        /// Finds or creates the subprocess scheme tied to the parent's root scheme, creates the
        /// instance, names it, copies parent parameters according to the transition's copy
        /// strategy, and links it to the parent and root processes.
        /// </summary>
        public async Task<ProcessInstance> CreateNewSubprocessAsync(Guid processId, ProcessInstance parentProcessInstance, TransitionDefinition startingTransition)
        {
            var runtime = GetRuntimeOrThrow();

            var schemePersistenceProvider = GetSchemePersistenceProviderOrThrow();
            var parentProcessScheme = parentProcessInstance.ProcessScheme;

            // The code joins the root scheme code (or the parent's name) and the transition name;
            // root "Order" with transition "Approve" gives "Order_Approve".
            var schemeCode = GetSubprocessSchemeCode(startingTransition, parentProcessScheme);

            // A parent with no RootSchemeId is itself the root, so its own Id scopes the lookup.
            var rootSchemeId = parentProcessScheme.RootSchemeId ?? parentProcessScheme.Id;
            SchemeDefinition<TSchemeMedium> schemeDefinition;
            try
            {
                schemeDefinition =
                    await schemePersistenceProvider.GetProcessSchemeWithParametersAsync(schemeCode, rootSchemeId, false, parentProcessInstance.TenantId).ConfigureAwait(false);
            }
            catch (SchemeNotFoundException)
            {
                // On a miss, the subprocess scheme is derived from the parent definition and
                // saved, and the saved result, not the local object, supplies the id used below.
                schemeDefinition =
                    CreateSubprocessSchemeDefinition(schemeCode, rootSchemeId, startingTransition, parentProcessScheme);
                schemeDefinition =
                    await schemePersistenceProvider.SaveSchemeAsync(schemeDefinition).ConfigureAwait(false);
            }

            var schemeId = schemeDefinition.Id;

            var processDefinition = GetProcessDefinition(schemeDefinition);
            var processInstance = ProcessInstance.Create(runtime, schemeId, processId, processDefinition, isObsolete: schemeDefinition.IsObsolete, tenantId: parentProcessInstance.TenantId);

            // The subprocess name comes from getters compiled for the parent scheme and is
            // evaluated against the starting transition and the parent instance.
            var getter = await ExpressionsUtils.GeSubprocessNameGetterInvokerAsync(runtime, parentProcessInstance.ProcessScheme).ConfigureAwait(false);
            processInstance.SubprocessName = await getter.GetSubprocessNameAsync(startingTransition, parentProcessInstance).ConfigureAwait(false);
            // With this setting on, scheme-declared persistence parameters are loaded before any
            // parent parameters are copied in.
            if (runtime.Settings.ObsoleteSubprocessParametersInitializationBehavior)
            {
                processInstance.InitPersistenceParametersFromScheme();
            }

            var parametersList = startingTransition.SubprocessSpecifiedParametersList;

            // System-purpose parameters are never copied, whatever the strategy. Each copy goes
            // through Clone, and a strategy value not listed here copies nothing.
            switch (startingTransition.SubprocessStartupParameterCopyStrategy)
            {
                case SubprocessStartupParameterCopyStrategy.IgnoreSpecified:
                {
                    // An empty list means nothing is excluded, so every non-system parent
                    // parameter is copied.
                    if (!parametersList.Any())
                    {
                        foreach (var parameter in parentProcessInstance.ProcessParameters.Where(p => p.Purpose != ParameterPurpose.System))
                        {
                            processInstance.AddParameter(parameter.Clone());
                        }
                        break;
                    }

                    // With parent parameters A, B, C and list [B], only A and C are copied.
                    foreach (var parameter in parentProcessInstance.ProcessParameters.Where(p => p.Purpose != ParameterPurpose.System && !parametersList.Contains(p.Name)))
                    {
                        processInstance.AddParameter(parameter.Clone());
                    }

                    break;
                }
                case SubprocessStartupParameterCopyStrategy.CopySpecified:
                    // An empty list copies nothing; with list [B], only B is copied.
                    if (parametersList.Any())
                    {
                        foreach (var parameter in parentProcessInstance.ProcessParameters.Where(p => p.Purpose != ParameterPurpose.System && parametersList.Contains(p.Name)))
                        {
                            processInstance.AddParameter(parameter.Clone());
                        }
                    }
                    break;
                case SubprocessStartupParameterCopyStrategy.CopyAll:
                    // The specified list is not consulted; every non-system parameter is copied.
                    foreach (var parameter in parentProcessInstance.ProcessParameters.Where(p => p.Purpose != ParameterPurpose.System))
                    {
                        processInstance.AddParameter(parameter.Clone());
                    }
                    break;
            }

            // The root comes from the parent, so every level of nesting points at the same
            // top-level process.
            processInstance.RootProcessId = parentProcessInstance.RootProcessId;
            processInstance.ParentProcessId = parentProcessInstance.ProcessId;
            return processInstance;
        }

        /// <summary>
        /// Takes the part of the parent definition reached from the starting transition and turns
        /// it into a new, unsaved scheme definition with a fresh id.
        /// </summary>
        private SchemeDefinition<TSchemeMedium> CreateSubprocessSchemeDefinition(string schemeCode,
            Guid rootSchemeId, TransitionDefinition startingTransition, ProcessDefinition parentProcessScheme)
        {
            var parser = GetParserOrThrow();
            var subDef = SubprocessUtils.GetSubprocessDefinition(parentProcessScheme, startingTransition);
            subDef.Name = schemeCode;
            subDef.Id = Guid.NewGuid();
            subDef.RootSchemeId = rootSchemeId;
            // The root code falls back to the parent's name when the parent is itself the root,
            // matching how GetSubprocessSchemeCode builds the code.
            subDef.RootSchemeCode = parentProcessScheme.RootSchemeCode ?? parentProcessScheme.Name;
            subDef.StartingTransition = startingTransition.Name;
            // The subprocess scheme inherits the parent's obsolete flag and, below, its tenant.
            subDef.IsObsolete = parentProcessScheme.IsObsolete;
            var schemeDefinition = new SchemeDefinition<TSchemeMedium>(subDef, parser, parentProcessScheme.TenantId);
            return schemeDefinition;
        }

        /// <summary>
        /// Must produce the same code as the lookup, because CreateNewSubprocessAsync first
        /// searches by this code and only creates a scheme when it is absent.
        /// </summary>
        private static string GetSubprocessSchemeCode(TransitionDefinition startingTransition, ProcessDefinition parentProcessScheme) => $"{parentProcessScheme.RootSchemeCode ?? parentProcessScheme.Name}_{startingTransition.Name}";

        /// <summary>
        /// Creates a new scheme definition.
        /// </summary>
        private async Task<SchemeDefinition<TSchemeMedium>> CreateNewSchemeAsync(string schemeCode, string tenantId)
        {
            // Order of work: generate the scheme medium, run build steps on an unprepared parse,
            // re-serialize the built result, save it, and only then prepare and cache.
            var generator = GetGeneratorOrThrow();
            var parser = GetParserOrThrow();
            var schemePersistenceProvider = GetSchemePersistenceProviderOrThrow();

            var schemeId = Guid.NewGuid();
            var scheme = await generator.GenerateAsync(schemeCode, tenantId).ConfigureAwait(false);
            var schemeDefinition = new SchemeDefinition<TSchemeMedium>(schemeId, null, schemeCode, null, scheme, false, null, null, tenantId);

            ProcessDefinition processDefinition = null;
            // When no build steps are registered, the generated medium is saved as is and nothing
            // is parsed or cached here.
            if (_buildSteps.Any())
            {
                // Preparation is skipped so the steps work on the raw parsed definition;
                // compilation happens only once the built result is stored.
                processDefinition = CreateProcessDefinition(schemeDefinition, true);
                var (pd, errors, name) = await ExecuteBuildStepsAsync(processDefinition).ConfigureAwait(false);
                processDefinition = pd;

                if (errors != null && errors.Any())
                {
                    // A failing step aborts the whole creation before anything is saved.
                    throw new ProcessSchemeBuildException(schemeCode, errors, name);
                }

                scheme = parser.SerializeToSchemeMedium(processDefinition);
                // The scheme is rewrapped under the same id, so the stored medium is the built one
                // rather than the generated one.
                schemeDefinition = new SchemeDefinition<TSchemeMedium>(schemeId, null, schemeCode, null, scheme, false, null, null, tenantId);
            }

            var result = await schemePersistenceProvider.SaveSchemeAsync(schemeDefinition).ConfigureAwait(false);
            // The built definition is prepared and cached only if the store kept this id. If it
            // returned a different scheme, that scheme is parsed later through
            // GetProcessDefinition instead.
            if (processDefinition != null && result.Id == schemeDefinition.Id)
            {
                PrepareProcessDefinition(processDefinition);
                CacheProcessDefinition(processDefinition);
            }

            schemeDefinition = result;
            return schemeDefinition;
        }

        /// <summary>
        /// Runs the steps in ascending key order, passing each successful step's output to the
        /// next. On the first failure it returns the definition from before that step, the step's
        /// errors and its name; on full success the last two items are null.
        /// </summary>
        private async Task<(ProcessDefinition, List<string>, string)> ExecuteBuildStepsAsync(ProcessDefinition processDefinition)
        {
            foreach (var step in _buildSteps.Values)
            {
                var result = await step.ExecuteAsync(processDefinition).ConfigureAwait(false);
                if (result.IsSuccess)
                {
                    processDefinition = result.ProcessDefinition;
                    continue;
                }

                return (processDefinition, result.Errors.ToList(), step.Name);
            }

            return (processDefinition, null, null);
        }

        /// <summary>
        /// Gets the process definition from schemeDefinition.
        /// If the builder has the cache, it uses the cache to extract the process definition.
        /// Extracts the process definition from <param name="schemeDefinition"></param> via parser otherwise.
        /// </summary>
        /// <param name="schemeDefinition"></param>
        private ProcessDefinition GetProcessDefinition(SchemeDefinition<TSchemeMedium> schemeDefinition)
        {
            // A cache hit returns the shared cached object, so any change made to it, such as the
            // IsObsolete refresh below, is seen by every holder.
            if (_haveCache && _cache != null)
            {
                var processDefinition = _cache.GetProcessDefinitionBySchemeId(schemeDefinition.Id);
                if (processDefinition != null)
                {
                    // The cached copy can predate a change to the scheme's obsolete flag, so the
                    // stored scheme's value wins.
                    processDefinition.IsObsolete = schemeDefinition.IsObsolete;
                    return processDefinition;
                }

                // On a miss the definition is parsed and prepared, then stored under the scheme id
                // so later calls skip parsing and compilation.
                processDefinition = CreateProcessDefinition(schemeDefinition);
                _cache.AddProcessDefinition(schemeDefinition.Id, processDefinition);

                return processDefinition;
            }

            // Without a cache, each call parses and prepares a new definition.
            return CreateProcessDefinition(schemeDefinition);
        }

        /// <summary>
        /// Puts the process definition to cache in case cache is active.
        /// </summary>
        private void CacheProcessDefinition(ProcessDefinition processDefinition)
        {
            if (_haveCache && _cache != null)
            {
                // Stores under the definition's own Id, which CreateProcessDefinition sets from
                // the scheme id.
                _cache.AddProcessDefinition(processDefinition.Id, processDefinition);
            }
        }

        /// <summary>
        /// Creates the process definition via parser.
        /// </summary>
        /// <param name="schemeDefinition"></param>
        /// <param name="dontPrepare">Pass true, if you want to realize preparations yourself. By default it's false.</param>
        private ProcessDefinition CreateProcessDefinition(SchemeDefinition<TSchemeMedium> schemeDefinition, bool dontPrepare = false)
        {
            var parser = GetParserOrThrow();
            var runtime = GetRuntimeOrThrow();
            // Parsing is always strict here; the metadata below is then copied from the stored
            // scheme definition, overriding whatever the medium contained.
            var processDefinition = parser.Parse(runtime, schemeDefinition.Scheme, SchemeParsingType.Strict);
            processDefinition.AdditionalParams.Add("IsObsolete", schemeDefinition.IsObsolete);
            processDefinition.Name = schemeDefinition.SchemeCode;
            processDefinition.RootSchemeCode = schemeDefinition.RootSchemeCode;
            processDefinition.RootSchemeId = schemeDefinition.RootSchemeId;
            processDefinition.AllowedActivities = schemeDefinition.AllowedActivities;
            processDefinition.Id = schemeDefinition.Id;
            processDefinition.IsObsolete = schemeDefinition.IsObsolete;
            processDefinition.StartingTransition = schemeDefinition.StartingTransition;
            processDefinition.TenantId = schemeDefinition.TenantId;
            // CreateNewSchemeAsync passes true so build steps run first; every other caller gets a
            // prepared definition.
            if (!dontPrepare)
            {
                PrepareProcessDefinition(processDefinition);
            }

            return processDefinition;
        }

        /// <summary>
        /// Compiles code actions and expressions from specified <param name="processDefinition"></param> and marks up subprocesses.
        /// </summary>
        private static void PrepareProcessDefinition(ProcessDefinition processDefinition)
        {
            // Subprocess schemes skip compilation and only get subprocess markup.
            if (!processDefinition.IsSubprocessScheme)
            {
                processDefinition.CodeActionsInvoker = CodeActionsCompiller.CompileCodeActions(processDefinition, processDefinition.Id);
                processDefinition.ExpressionManager = new ExpressionManager();
                processDefinition.ExpressionsInvoker = ExpressionsCompiler.CompileExpressions(processDefinition);
                processDefinition.SubprocessNameGetterInvoker = ExpressionsCompiler.CompileSubprocessNameGetters(processDefinition);
            }

            // Runs for every definition, subprocess or not.
            SubprocessUtils.MarkupSubprocesses(processDefinition);
        }

        /// <summary>
        /// Gets the process instance from the data sources specified for the builder.
        /// </summary>
        /// <param name="processId"></param>
        public async Task<ProcessInstance> GetProcessInstanceAsync(Guid processId)
        {
            var runtime = GetRuntimeOrThrow();
            var persistenceProvider = GetSchemePersistenceProviderOrThrow();
            var schemeDefinition = await persistenceProvider.GetProcessSchemeByProcessIdAsync(processId).ConfigureAwait(false);

            // The tenant check runs before any definition is built or taken from the cache.
            ProcessTenantValidationContext.AssertTenant(processId, schemeDefinition.TenantId);

            var schemeId = schemeDefinition.Id;

            var processDefinition = GetProcessDefinition(schemeDefinition);
            // With a cache this renames the shared cached definition as well.
            processDefinition.Name = schemeDefinition.SchemeCode;
            return ProcessInstance.Create(runtime, schemeId, processId, processDefinition, isObsolete: schemeDefinition.IsObsolete, tenantId: schemeDefinition.TenantId);
        }

        /// <summary>
        /// Always generates and saves a new scheme, even when one with this code exists; the result
        /// is read back through the cache-aware path.
        /// </summary>
        public async Task<ProcessDefinition> CreateNewProcessSchemeAsync(string schemeCode, string tenantId = null)
        {
            var schemeDefinition = await CreateNewSchemeAsync(schemeCode, tenantId).ConfigureAwait(false);
            return GetProcessDefinition(schemeDefinition);
        }

        /// <summary>
        /// Unlike CreateNewSubprocessAsync, this does not look for an existing scheme first; it
        /// always creates and saves one.
        /// </summary>
        public async Task<ProcessDefinition> CreateNewSubprocessSchemeAsync(ProcessDefinition parentProcessScheme, TransitionDefinition startingTransition)
        {
            var persistenceProvider = GetSchemePersistenceProviderOrThrow();
            var schemeCode = GetSubprocessSchemeCode(startingTransition, parentProcessScheme);

            var rootSchemeId = parentProcessScheme.RootSchemeId ?? parentProcessScheme.Id;
            var schemeDefinition = CreateSubprocessSchemeDefinition(schemeCode, rootSchemeId, startingTransition, parentProcessScheme);

            var result = await persistenceProvider.SaveSchemeAsync(schemeDefinition).ConfigureAwait(false);
            schemeDefinition = result;

            return GetProcessDefinition(schemeDefinition);
        }

        /// <summary>
        /// Sets the cache to builder for parsed scheme code and parsed scheme.
        /// </summary>
        public void SetCache(IParsedProcessCache cache)
        {
            // Replaces any previous cache without clearing it; only RemoveCache clears.
            _cache = cache;
            _haveCache = true;
        }

        /// <summary>
        /// Removes the builder cache.
        /// </summary>
        public void RemoveCache()
        {
            // Clear empties the cache object itself, so any other holder of the same instance
            // loses its entries too.
            _haveCache = false;
            _cache?.Clear();
            _cache = null;
        }

        /// <summary>
        /// Sets the scheme with specified <param name="schemeCode"></param> to IsObsolete
        /// </summary>
        /// <param name="schemeCode"></param>
        /// <param name="tenantId"></param>
        public async Task SetSchemeIsObsoleteAsync(string schemeCode, string tenantId = null)
        {
            var persistenceProvider = GetSchemePersistenceProviderOrThrow();
            await persistenceProvider.SetSchemeIsObsoleteAsync(schemeCode, tenantId).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the parsed scheme with specified <param name="code"></param> for the designer.
        /// </summary>
        public async Task<ProcessDefinition> GetProcessSchemeForDesignerAsync(string code, string tenantId = null)
        {
            var parser = GetParserOrThrow();
            var runtime = GetRuntimeOrThrow();
            var persistenceProvider = GetSchemePersistenceProviderOrThrow();

            // Reads the raw scheme by code and parses it without build steps, preparation or
            // caching, so the result keeps un-inlined activities and no compiled code.
            var scheme = await persistenceProvider.GetSchemeAsync(code, tenantId).ConfigureAwait(false);
            var processDefinition = parser.Parse(runtime, scheme, SchemeParsingType.Strict);

            processDefinition.TenantId = tenantId;

            return processDefinition;
        }

        /// <summary>
        /// Saves the scheme with specified <param name="schemeCode"></param> with build step processing
        /// </summary>
        public async Task<(bool, List<string>, string)> SaveProcessSchemeAsync(string schemeCode, ProcessDefinition pd)
        {
            var parser = GetParserOrThrow();
            var persistenceProvider = GetSchemePersistenceProviderOrThrow();
            pd.Name = schemeCode;
            // Blank or whitespace tenant ids become null, both on pd and in every call below.
            var tenantId = string.IsNullOrWhiteSpace(pd.TenantId) ? null : pd.TenantId;
            pd.TenantId = tenantId;

            // Build steps run on a clone only to validate and to collect inlined codes; pd itself
            // is what gets serialized and stored.
            var (inlinedSchemeList, errors, name) = await GetInlineSchemesAsync(pd).ConfigureAwait(false);
            if (errors != null && errors.Any())
            {
                // A failing step rejects the save and reports its errors and the failing step's
                // name.
                return (false, errors, name);
            }

            // The parser refuses a scheme over the licence limits, so one is not stored either.
            License.Licensing.CheckSchemeRestrictions(pd);
            // A new code is refused once the tenant's stored codes reach the licence's number of schemes.
            License.Licensing.CheckNumberOfSchemes(schemeCode,
                await GetRuntimeOrThrow().PersistenceProvider.GetSchemeCodesAsync(tenantId).ConfigureAwait(false));

            // The stored text is pd before build steps, alongside the list of scheme codes it
            // inlines (an empty list when none).
            await persistenceProvider.SaveSchemeAsync(schemeCode, pd.CanBeInlined, inlinedSchemeList ?? new List<string>(), parser.SerializeToString(pd), pd.Tags, tenantId).ConfigureAwait(false);

            return (true, null, null);
        }

        /// <summary>
        /// Executes build steps for processDefinition and returns the inline scheme list
        /// </summary>
        /// <param name="pd"></param>
        /// <returns></returns>
        public async Task<(List<string>, List<string>, string)> GetInlineSchemesAsync(ProcessDefinition pd)
        {
            // Running on a clone leaves the caller's definition untouched by the steps.
            var processDefinition = pd.Clone();
            var (definition, errors, name) = await ExecuteBuildStepsAsync(processDefinition).ConfigureAwait(false);
            if (errors != null && errors.Any())
            {
                return (null, errors, name);
            }

            // Two activities inlined from "Payment" and one from "Tax" give ["Payment", "Tax"],
            // since Distinct drops repeats.
            return (definition.Activities.Where(a => a.WasInlined).Select(a => a.OriginalSchemeCode).Distinct()
                .ToList(), null, null);
        }

        /// <summary>
        /// Do not use this API. It was used only by the deprecated Assignment plugin and will be removed soon.
        /// </summary>
        [Obsolete("Do not use this API. It was used only by the deprecated Assignment plugin and will be removed soon.")]
        public async Task UpsertProcessInstanceScheme(ProcessDefinition pd)
        {
            // Builds a clone and upserts the built result.
            var parser = GetParserOrThrow();
            var persistenceProvider = GetSchemePersistenceProviderOrThrow();
            var processDefinition = pd.Clone();
            var (definition, errors, name) = await ExecuteBuildStepsAsync(processDefinition).ConfigureAwait(false);
            if (errors != null && errors.Any())
            {
                throw new Exception($"Can't save scheme {pd.Name} {pd.Id} in WorkflowProcessScheme. Build step {name} failed.");
            }
            
            var schemeDefinition = new SchemeDefinition<TSchemeMedium>(definition, parser, definition.TenantId);
            await persistenceProvider.UpsertSchemeAsync(schemeDefinition).ConfigureAwait(false);
        }

        /// <summary>
        /// Do not use this API. It was used only by the deprecated Assignment plugin and will be removed soon.
        /// </summary>
        [Obsolete("Do not use this API. It was used only by the deprecated Assignment plugin and will be removed soon.")]
        public void RemoveSchemeFromCache(Guid schemeId)
        {
            // Works on the current cache object regardless of _haveCache.
            _cache?.RemoveProcessDefinition(schemeId);
        }

        /// <summary>
        /// Parses the specified scheme and returns the processDefinition.
        /// This method doesn't build the scheme.
        /// </summary>
        public ProcessDefinition Parse(string scheme, SchemeParsingType schemeParsingType = SchemeParsingType.Strict)
        {
            // No build steps, preparation or caching; the result is only parsed.
            var parser = GetParserOrThrow();
            var runtime = GetRuntimeOrThrow();
            return parser.Parse(runtime, scheme, schemeParsingType);
        }

        /// <summary>
        /// Serializes specified processDefinition and returns text result.
        /// </summary>
        /// <param name="processDefinition"></param>
        public string Serialize(ProcessDefinition processDefinition)
        {
            var parser = GetParserOrThrow();
            return parser.SerializeToString(processDefinition);
        }

        /// <summary>
        /// Adds the build step at the end of system build steps
        /// </summary>
        public void AddSystemBuildStepAtTheEnd(BuildStep step, int startOrder = 0, int endOrder = 1000)
        {
            // Equal bounds pass this check.
            if (startOrder > endOrder)
            {
                throw new ConfigurationException(
                    $"The start order must be less than end order. The build step {step.Name} registration failed.");
            }

            var maxOrder = startOrder;
            // Only system keys inside [startOrder, endOrder) count. With defaults and keys {0, 1},
            // the new step goes at 2; with no such keys it goes at startOrder.
            var keys = _buildSteps.Keys.Where(k => k >= 0 && k >= startOrder && k < BuildStepLimit && k < endOrder).ToList();
            if (keys.Any())
            {
                var currentMaxOrder = keys.Max();
                maxOrder = currentMaxOrder + 1;
            }

            // A computed order of 10000 or more is rejected by AddBuildStep's range check.
            AddBuildStep(maxOrder, BuildStepPosition.SystemSteps, step);
        }

        /// <summary>
        /// Adds the build step at the end of all steps
        /// </summary>
        public void AddBuildStepAtTheEnd(BuildStep step)
        {
            // maxOrderKey below BuildStepLimit means no after-system steps exist yet, so the new
            // one takes offset 0, key 10000.
            var maxOrderKey =  _buildSteps.Any() ? _buildSteps.Keys.Max() : 0;
            int maxOrder = 0;
            if (maxOrderKey >= BuildStepLimit)
            {
                // With the highest key 10003, the offset is 4 and the key becomes 10004, just
                // after the last after-system step.
                maxOrder = (maxOrderKey - BuildStepLimit) + 1;
            }

            AddBuildStep(maxOrder, BuildStepPosition.AfterSystemSteps, step);
        }

        /// <summary>
        /// Adds the build step at the specified order and position
        /// </summary>
        public void AddBuildStep(int order, BuildStepPosition buildStepPosition, BuildStep step)
        {
            // A step already tied to a builder keeps it; only an unbound step is tied to this
            // builder.
            if (step.IsBuilderNull)
            {
                step.SetBuilder(this);
            }

            // Only system orders are range-checked; before and after orders are offsets added to
            // their base key.
            if (buildStepPosition == BuildStepPosition.SystemSteps)
            {
                if (order >= BuildStepLimit || order < 0)
                {
                    throw new ConfigurationException(
                        $"The build step order must be between 0 and 10,000. The build step {step.Name} order is {order}");
                }
            }

            switch (buildStepPosition)
            {
                case BuildStepPosition.BeforeSystemSteps:
                    // Order 5 becomes key int.MinValue + 5, so these keys sort ahead of every
                    // system step.
                    _buildSteps.Add(int.MinValue + order, step);
                    break;
                case BuildStepPosition.AfterSystemSteps:
                    _buildSteps.Add(BuildStepLimit + order, step);
                    break;
                case BuildStepPosition.SystemSteps:
                    _buildSteps.Add(order, step);
                    break;
                default:
                    throw new ConfigurationException($"Unknown buildStepPosition {buildStepPosition:G}");
            }
        }

        /// <summary>
        /// Returns true in case this instance of builder contains build step with specified name
        /// </summary>
        public bool ContainsBuildStep(string name)
        {
            // Comparison is ordinal and case-sensitive.
            return _buildSteps.Values.Any(bs => bs.Name.Equals(name, StringComparison.Ordinal));
        }

        /// <summary>
        /// Returns all inlined scheme codes
        /// </summary>
        public async Task<List<string>> GetInlinedSchemeCodesAsync(string tenantId = null)
        {
            var persistenceProvider = GetSchemePersistenceProviderOrThrow();
            var inlinedSchemes = await persistenceProvider.GetInlinedSchemeCodesAsync(tenantId).ConfigureAwait(false);
            return inlinedSchemes;
        }

        /// <summary>
        /// Returns all inlined schemes with parameters
        /// </summary>
        public async Task<Dictionary<string, ParameterDefinition[]>> GetInlinedSchemeParametersAsync(string tenantId = null)
        {
            // Each code is loaded through GetProcessSchemeAsync, which generates and saves a
            // scheme when the code is not found.
            var inlinedSchemes = await GetInlinedSchemeCodesAsync(tenantId).ConfigureAwait(false);
            var result = new Dictionary<string, ParameterDefinition[]>();
            foreach (var schemeCode in inlinedSchemes)
            {
                var pd = await GetProcessSchemeAsync(schemeCode, tenantId).ConfigureAwait(false);
                // A code listed twice would make Dictionary.Add throw ArgumentException.
                // System-purpose parameters are left out.
                result.Add(schemeCode,
                    pd.Parameters.Where(parameter => parameter.Purpose != ParameterPurpose.System).ToArray());
            }

            return result;
        }

        /// <summary>
        /// Returns all schemes related by inlining to the specified scheme code
        /// </summary>
        public async Task<List<string>> GetRelatedByInliningSchemeCodesAsync(string schemeCode, string tenantId = null)
        {
            var persistenceProvider = GetSchemePersistenceProviderOrThrow();
            var inlinedSchemes = await persistenceProvider.GetRelatedByInliningSchemeCodesAsync(schemeCode, tenantId)
                .ConfigureAwait(false);
            return inlinedSchemes;
        }

        /// <summary>
        /// Generates a scheme and parses it
        /// </summary>
        public async Task<ProcessDefinition> GenerateProcessDefinitionAsync(string schemeCode, string tenantId = null)
        {
            var generator = GetGeneratorOrThrow();
            var parser = GetParserOrThrow();
            var runtime = GetRuntimeOrThrow();
            // Nothing is saved, built, prepared or cached; the generated scheme is only parsed.
            var scheme = await generator.GenerateAsync(schemeCode, tenantId).ConfigureAwait(false);
            var processDefinition = parser.Parse(runtime, scheme, SchemeParsingType.Strict);
            processDefinition.TenantId = tenantId;
            return processDefinition;
        }


        /// <summary>
        /// Adds list of tags to the scheme
        /// </summary>
        public async Task AddSchemeTagsAsync(string schemeCode, IEnumerable<string> tags) => await AddSchemeTagsAsync(schemeCode, null, tags).ConfigureAwait(false);

        /// <summary>
        /// Adds list of tags to the scheme
        /// </summary>
        public async Task AddSchemeTagsAsync(string schemeCode, string tenantId, IEnumerable<string> tags)
        {
            var persistenceProvider = GetSchemePersistenceProviderOrThrow();
            await persistenceProvider.AddSchemeTagsAsync(schemeCode, tenantId, tags).ConfigureAwait(false);
        }

        /// <summary>
        /// Removes list of tags from the scheme
        /// </summary>
        public async Task RemoveSchemeTagsAsync(string schemeCode, IEnumerable<string> tags) => await RemoveSchemeTagsAsync(schemeCode, null, tags).ConfigureAwait(false);


        /// <summary>
        /// Removes list of tags from the scheme
        /// </summary>
        public async Task RemoveSchemeTagsAsync(string schemeCode, string tenantId, IEnumerable<string> tags)
        {
            var persistenceProvider = GetSchemePersistenceProviderOrThrow();
            await persistenceProvider.RemoveSchemeTagsAsync(schemeCode, tenantId, tags).ConfigureAwait(false);
        }

        /// <summary>
        /// Replaces list of tags for the scheme
        /// </summary>
        public async Task SetSchemeTagsAsync(string schemeCode, IEnumerable<string> tags) => await SetSchemeTagsAsync(schemeCode, null, tags).ConfigureAwait(false);


        /// <summary>
        /// Replaces list of tags for the scheme
        /// </summary>
        public async Task SetSchemeTagsAsync(string schemeCode, string tenantId, IEnumerable<string> tags)
        {
            var persistenceProvider = GetSchemePersistenceProviderOrThrow();
            await persistenceProvider.SetSchemeTagsAsync(schemeCode, tenantId, tags).ConfigureAwait(false);
        }

        /// <summary>
        /// Searches schemes by tags
        /// </summary>
        public async Task<List<string>> SearchSchemesByTagsAsync(IEnumerable<string> tags) => await SearchSchemesByTagsAsync(null, tags).ConfigureAwait(false);


        /// <summary>
        /// Searches schemes by tags
        /// </summary>
        public async Task<List<string>> SearchSchemesByTagsAsync(string tenantId, IEnumerable<string> tags)
        {
            var persistenceProvider = GetSchemePersistenceProviderOrThrow();
            // The provider's result is returned as is.
            var result = await persistenceProvider.SearchSchemesByTagsAsync(tenantId, tags).ConfigureAwait(false);
            return result;
        }
    }
}
