/*
 * Serves form operations for workflow process instances: loading stored form definitions, listing
 * the forms a user can act on in a process and its subprocess tree, saving form drafts, and
 * executing a form's command. Init must run once before any other call, since the private runtime
 * and settings properties throw until it has. Forms are found by reading a process parameter of
 * form settings for the current activity, then keeping only forms whose associated commands the
 * runtime currently offers. Saving and executing apply an optimistic concurrency check on a
 * version number kept inside the draft data. Both also set the process to Running and record
 * status changes on an unlock context that is disposed in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Runtime.Shutdown;
using RenvoVio.Workflow.Core.Subprocess;

namespace RenvoVio.Workflow.Plugins.FormsPlugin
{
    public sealed class FormsRuntimeApi
    {
        private WorkflowRuntime _workflowRuntime;
        private FormsPluginSettings _settings;
        /// <summary>
        /// Starts at 0 and is atomically switched to 1 by the first Init call, so only that call's
        /// arguments are stored.
        /// </summary>
        private int _isInitialized;

        /// <summary>
        /// Throwing here rather than returning null makes any call made before Init fail with a
        /// clear message instead of a null reference.
        /// </summary>
        private WorkflowRuntime WorkflowRuntime =>
            _workflowRuntime ?? throw new InvalidOperationException("WorkflowRuntime is not initialized.");

        private FormsPluginSettings Settings =>
            _settings ?? throw new InvalidOperationException("FormsPluginSettings is not initialized.");

        /// <summary>
        /// Later calls return without doing anything, even when they pass different arguments, and
        /// nothing resets the flag.
        /// </summary>
        internal void Init(WorkflowRuntime workflowRuntime, FormsPluginSettings settings)
        {
            if (Interlocked.CompareExchange(ref _isInitialized, 1, 0) != 0)
                return;

            _workflowRuntime = workflowRuntime;
            _settings = settings;
        }

        /// <summary>
        /// The persistence provider must implement IFormDataProvider, or the cast throws
        /// InvalidCastException. The returned key is built from the stored record, not copied from
        /// the request.
        /// </summary>
        public async Task<GetFormResult> GetFormAsync(GetFormParameters parameters)
        {
            var form = await ((IFormDataProvider) WorkflowRuntime.PersistenceProvider).GetFormAsync(
                parameters.FormKey.FormName, parameters.FormKey.FormVersion, parameters.TenantId);

            // A missing form comes back as a SystemError result value rather than an exception.
            if (form == null)
                return new SystemError("Form " + parameters.FormKey.FullName + " not found.");

            return new GetFormSuccess(new Form
            {
                FormKey = new FormKey { FormName = form.Name, FormVersion = form.Version },
                FormCode = form.Definition
            });
        }

        /// <summary>
        /// Unlike GetFormAsync, the tenant is taken from the loaded process instance, and the form
        /// data is read from the named process parameter.
        /// </summary>
        public async Task<GetProcessFormResult> GetProcessFormAsync(GetProcessFormParameters parameters)
        {
            var processInstance = await WorkflowRuntime.GetProcessInstanceAndFillProcessParametersAsync(
                parameters.ProcessId);

            var form = await ((IFormDataProvider) WorkflowRuntime.PersistenceProvider).GetFormAsync(
                parameters.FormKey.FormName, parameters.FormKey.FormVersion, processInstance.TenantId);

            if (form == null)
                return new SystemError("Form " + parameters.FormKey.FullName + " not found.");

            // When the data parameter is absent, the form is returned with empty data rather than
            // as an error.
            var dynamicParameter = await processInstance.GetParameterAsync<DynamicParameter>(parameters.DataParameterName)
                                   ?? new DynamicParameter();

            return new GetProcessFormSuccess(new ProcessForm
            {
                ProcessId = parameters.ProcessId,
                FormKey = new FormKey { FormName = form.Name, FormVersion = form.Version },
                FormCode = form.Definition,
                FormData = (Dictionary<string, object>) dynamicParameter.ToSerializableDictionary()
            });
        }

        /// <summary>
        /// Collects forms from the requested process and every child in its process tree, along
        /// with each form's available commands and current draft data.
        /// </summary>
        public async Task<GetExecutableFormsResult> GetExecutableFormsAsync(GetExecutableFormsParameters parameters,
            CancellationToken token = default)
        {
            // The watcher lives for the whole method through using, including the early error
            // return inside the loop.
            using var shutdownWatcher = new ShutdownWatcher(WorkflowRuntime.ShutdownManager);

            var processInstance = await WorkflowRuntime.GetProcessInstanceAndFillProcessParametersAsync(parameters.ProcessId);
            // With this runtime setting on, the root instance is replaced by its updated-scheme
            // version, so its forms and commands reflect the newest scheme.
            if (WorkflowRuntime.Settings.IsAutoUpdateSchemeBeforeGetAvailableCommands)
                processInstance = await WorkflowRuntime.UpdateSchemeIfObsoleteAsync(processInstance);

            // The tree is built once, here, and reused for every process checked in the loop.
            var processInstanceTree = await WorkflowRuntime.GetProcessInstancesTreeAsync(processInstance, token);

            // Child ids come first and the root last, and the result list keeps that order.
            var currentAndChildrenProcessIds = processInstanceTree.GetAllChildrenIds().Concat(new[] { processInstance.ProcessId });
            var result = new List<ExecutableForm>();

            foreach (var currentProcessId in currentAndChildrenProcessIds)
            {
                // A child that can no longer be found yields null and is skipped, not treated as
                // an error.
                var currentProcessInstance = await GetProcessInstance(currentProcessId);
                if (currentProcessInstance == null)
                    continue;

                // With missingCommandsIsError false, a process with no commands or matching forms
                // gives an empty success. Only a system error, such as a missing forms parameter,
                // aborts the whole call, so one such child fails the entire listing.
                var findResult = await GetAvailableFormsAsync(parameters, currentProcessInstance, processInstanceTree,
                    missingCommandsIsError: false, parameters.Culture, token);
                if (findResult.IsSystemError)
                    return findResult.SystemError;

                var formsAndCommands = findResult.AsSuccess;
                if (formsAndCommands.Forms.IsEmpty)
                    continue;

                foreach (var form in formsAndCommands.Forms)
                {
                    // A form named in the settings but without a stored definition is skipped
                    // silently.
                    var workflowForm = await ((IFormDataProvider) WorkflowRuntime.PersistenceProvider).GetFormAsync(
                        form.FormSettings.FormName, form.FormSettings.FormVersion, currentProcessInstance.TenantId);
                    if (workflowForm == null)
                        continue;

                    // The draft parameter supplies the data shown. If it is missing, the form
                    // still appears with empty data.
                    var formData = await currentProcessInstance
                        .GetParameterAsync<DynamicParameter>(form.FormSettings.DraftParameterName) ?? new DynamicParameter();

                    // Only the process commands tied to this form are listed. A null localized
                    // name falls back to the raw command name.
                    var commands = from c in formsAndCommands.Commands
                        where form.FormSettings.AssociatedCommands.Any(ac => ac.CommandName == c.CommandName)
                        select new FormCommand { CommandName = c.CommandName, LocalizedName = c.LocalizedName ?? c.CommandName };

                    // AllowSave is true when at least one associated command uses the
                    // ValidateAndSave strategy.
                    var executableForm = new ExecutableForm
                    {
                        ProcessId = currentProcessId,
                        FormKey = new FormKey { FormName = workflowForm.Name, FormVersion = workflowForm.Version },
                        FormCode = workflowForm.Definition,
                        FormData = (Dictionary<string, object>) formData.ToSerializableDictionary(),
                        Commands = commands.ToImmutableList(),
                        AllowSave = form.FormSettings.AssociatedCommands.Any(ac => ac.SaveStrategy == SaveStrategy.ValidateAndSave)
                    };

                    result.Add(executableForm);
                }
            }

            return new GetExecutableFormsSuccess(result.ToImmutableList());

            // Reuses the already loaded root instance, which may hold the updated scheme, and
            // loads the others fresh. Only ProcessNotFoundException is turned into null; other
            // failures propagate.
            async Task<ProcessInstance?> GetProcessInstance(Guid processId)
            {
                try
                {
                    if (processId == processInstance.ProcessId)
                        return processInstance;
                    return await WorkflowRuntime.GetProcessInstanceAndFillProcessParametersAsync(processId);
                }
                catch (ProcessNotFoundException)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Stores edited form data in the active form's draft parameter without executing any
        /// command. The incoming data must carry the same version as the stored draft.
        /// </summary>
        public async Task<SaveFormResult> SaveFormAsync(SaveFormParameters parameters, CancellationToken token = default)
        {
            using var shutdownWatcher = new ShutdownWatcher(WorkflowRuntime.ShutdownManager);

            // Cloning a DynamicParameter input means the version written into the converted data
            // below cannot reach the caller's object through a shared instance.
            var newKnownData = parameters.FormData is DynamicParameter dp ? dp.DeepClone() : parameters.FormData;
            // The as-cast yields null when conversion does not produce a DynamicParameter, and
            // that becomes an error result.
            var newFormData = DynamicParameter.ConvertFrom(newKnownData) as DynamicParameter;
            if (newFormData is null)
                return new SystemError("New form data is null for form " + parameters.FormKey.FullName + ".");

            // Validate form data.
            var validationResult = await Settings.FormValidator.ValidateSaveAsync(parameters.FormKey, newFormData, token);
            // Validation runs before the process is loaded or its status is changed, so invalid
            // input leaves the process untouched.
            if (!validationResult.IsValid)
                return new ValidationError(validationResult.Errors);

            var processInstance = await WorkflowRuntime.Builder.GetProcessInstanceAsync(parameters.ProcessId);
            var unlockContext = new ProcessStatusUnlockContext(WorkflowRuntime, processInstance);
            try
            {
                // From this point on, every exit path records a status on the unlock context
                // before leaving.
                await WorkflowRuntime.SetProcessNewStatusAsync(processInstance, ProcessStatus.Running, suppressEvent: false);

                try
                {
                    await WorkflowRuntime.PersistenceProvider.FillProcessParametersAsync(processInstance);
                    // With missingCommandsIsError false, a process that offers no commands gives
                    // an empty form list, so the lookup below fails with "Form ... not found".
                    var findFormResult = await GetActiveFormAsync(parameters, processInstance, missingCommandsIsError: false, token);
                    if (findFormResult.IsError)
                    {
                        unlockContext.SetProcessStatus(ProcessStatusToSet.Unlock);
                        return findFormResult.SystemError;
                    }

                    var activeFormAndCommands = findFormResult.FormAndCommands;
                    var activeParameterForm = activeFormAndCommands.ParameterForm;

                    // The draft is typed dynamic so the version property can be read through the
                    // indexer and passed straight to the version helpers.
                    dynamic existingFormData = await processInstance
                        .GetParameterAsync<DynamicParameter>(activeParameterForm.FormSettings.DraftParameterName);
                    if (existingFormData == null)
                    {
                        unlockContext.SetProcessStatus(ProcessStatusToSet.Unlock);
                        return new SystemError("Existing form data not found for form " + parameters.FormKey.FullName + ".");
                    }

                    // The client must send back the version it last received. For example, stored
                    // 4 and sent 4 passes, and the saved data then gets version 5; stored 5 and
                    // sent 4 returns a mismatch error.
                    SuccessOrError versionCheck = AssertFormDataVersion(parameters.FormKey, newFormData, existingFormData);
                    if (versionCheck.IsError)
                    {
                        unlockContext.SetProcessStatus(ProcessStatusToSet.Unlock);
                        return versionCheck.SystemError;
                    }

                    // Generate new form version.
                    newFormData[Settings.FormVersionPropertyName] = GenerateNewFormVersion(existingFormData[Settings.FormVersionPropertyName]);

                    // The value is always set on the instance, but it is written through the
                    // persistence provider only when no external parameters provider handles that
                    // name.
                    await processInstance.SetParameterAsync(activeParameterForm.FormSettings.DraftParameterName, newFormData);
                    if (!WorkflowRuntime.ExternalParametersProvider.HasExternalParameter(
                            activeParameterForm.FormSettings.DraftParameterName,
                            processInstance.ProcessScheme.Name, processInstance))
                    {
                        await WorkflowRuntime.PersistenceProvider.SavePersistenceParameterAsync(processInstance,
                            activeParameterForm.FormSettings.DraftParameterName);
                    }

                    // The success path records Unlock as well, before the finally block disposes
                    // the context.
                    unlockContext.SetProcessStatus(ProcessStatusToSet.Unlock);

                    return new SaveFormSuccess(newFormData.ToSerializableDictionary().ToImmutableDictionary());
                }
                catch (Exception e)
                {
                    // If the runtime already set the status correctly, the exception is rethrown
                    // without overriding that status. Any other failure records Unlock first.
                    if (e is ProcessExecutionException {ProcessStatusWasCorrectlySet: true})
                        throw;

                    unlockContext.SetProcessStatus(ProcessStatusToSet.Unlock);
                    throw;
                }
            }
            finally
            {
                // Disposal runs on every exit, including early returns and exceptions thrown while
                // setting the status.
                await unlockContext.DisposeAsync();
            }
        }

        /// <summary>
        /// Runs the named command of the active form. Validation, the version check and passing
        /// form data into the command happen only when the command's save strategy is
        /// ValidateAndSave; other strategies execute the command without reading the submitted
        /// data.
        /// </summary>
        public async Task<ExecuteFormResult> ExecuteFormAsync(ExecuteFormParameters parameters, 
            CancellationToken token = default)
        {
            // Declared outside the inner try because it is used by the execution call after that
            // block.
            WorkflowCommand command;
            using var shutdownWatcher = new ShutdownWatcher(WorkflowRuntime.ShutdownManager);

            var processInstance = await WorkflowRuntime.Builder.GetProcessInstanceAsync(parameters.ProcessId);
            // Parameters are loaded through this context after the status change, rather than
            // filled through the persistence provider as in SaveFormAsync.
            using var processLoadContext = new ProcessLoadContext(WorkflowRuntime, processInstance);
            var unlockContext = new ProcessStatusUnlockContext(WorkflowRuntime, processInstance);
            try
            {
                await WorkflowRuntime.SetProcessNewStatusAsync(processInstance, ProcessStatus.Running, suppressEvent: false);

                await processLoadContext.LoadAllParametersAsync();

                // When an impersonated identity is given, it decides which commands are available,
                // and the lookup is narrowed to the requested command name.
                var param = new GetSpecificFormParameters
                {
                    CommandNameFilter = parameters.CommandName,
                    FormKey = parameters.FormKey,
                    ProcessId = parameters.ProcessId,
                    IdentityId = parameters.ImpersonatedIdentityId ?? parameters.IdentityId
                };

                try
                {
                    // With missingCommandsIsError true, a process with no matching command or form
                    // yields a specific error message.
                    var findFormResult = await GetActiveFormAsync(param, processInstance, missingCommandsIsError: true, token);
                    if (findFormResult.IsError)
                    {
                        unlockContext.SetProcessStatus(ProcessStatusToSet.Unlock);
                        return findFormResult.SystemError;
                    }

                    var activeFormAndCommands = findFormResult.FormAndCommands;

                    // Even with the name filter applied, the exact command is picked from the
                    // list, and null is handled as not found.
                    command = activeFormAndCommands.Commands.FirstOrDefault(c => c.CommandName == parameters.CommandName);
                    if (command == null)
                    {
                        unlockContext.SetProcessStatus(ProcessStatusToSet.Unlock);
                        return new SystemError($"Command '{parameters.CommandName}' not found for form " +
                                               parameters.FormKey.FullName + "'.");
                    }

                    // The associated-command entry supplies the save strategy for this command.
                    var associatedCommand = activeFormAndCommands.ParameterForm.FormSettings.AssociatedCommands
                        .FirstOrDefault(ac => ac.CommandName == command.CommandName);
                    if (associatedCommand == null)
                    {
                        unlockContext.SetProcessStatus(ProcessStatusToSet.Unlock);
                        return new SystemError("Command " + parameters.CommandName + " not found for form " +
                                               parameters.FormKey.FullName + "'.");
                    }

                    if (associatedCommand.SaveStrategy == SaveStrategy.ValidateAndSave)
                    {
                        // Check if form data exists.
                        dynamic existingFormData = await processInstance
                            .GetParameterAsync<DynamicParameter>(activeFormAndCommands.ParameterForm.FormSettings.DraftParameterName);
                        // Unlike SaveFormAsync, the existing draft is checked before the incoming
                        // data is converted and validated.
                        if (existingFormData == null)
                        {
                            unlockContext.SetProcessStatus(ProcessStatusToSet.Unlock);
                            return new SystemError("Existing form data not found for form '" + parameters.FormKey.FullName + "'.");
                        }

                        // Same cloning as in SaveFormAsync, so the version assigned below does not
                        // change the caller's object.
                        var knownData = parameters.FormData is DynamicParameter dp ? dp.DeepClone() : parameters.FormData;
                        var newFormData = DynamicParameter.ConvertFrom(knownData) as DynamicParameter;
                        if (newFormData is null)
                        {
                            unlockContext.SetProcessStatus(ProcessStatusToSet.Unlock);
                            return new SystemError("New form data is null for form '" + parameters.FormKey.FullName + "'.");
                        }

                        // Validate form data.
                        var validationResult =
                            await Settings.FormValidator.ValidateExecuteAsync(parameters.FormKey, command, newFormData, token);
                        // Execute-time validation also receives the command, so rules can depend
                        // on which command is run.
                        if (!validationResult.IsValid)
                        {
                            unlockContext.SetProcessStatus(ProcessStatusToSet.Unlock);
                            return new ValidationError(validationResult.Errors);
                        }

                        // Check form version.
                        SuccessOrError versionCheck = AssertFormDataVersion(parameters.FormKey, newFormData, existingFormData);
                        // Same check as in SaveFormAsync: the submitted version must equal the
                        // stored draft's, and the new data then carries that version plus one.
                        if (versionCheck.IsError)
                        {
                            unlockContext.SetProcessStatus(ProcessStatusToSet.Unlock);
                            return versionCheck.SystemError;
                        }

                        // Generate new form version.
                        newFormData[Settings.FormVersionPropertyName] =
                            GenerateNewFormVersion(existingFormData[Settings.FormVersionPropertyName]);

                        // SingleOrDefault throws if the scheme declares the out parameter name
                        // more than once.
                        var parameterDefinition = processInstance.ProcessScheme.Parameters
                            .SingleOrDefault(p => p.Name == activeFormAndCommands.ParameterForm.FormSettings.OutParameterName);

                        // A declared out parameter receives data restored to its declared type;
                        // otherwise the raw DynamicParameter is passed. It is set as a runtime
                        // parameter on the command, not written to the draft.
                        command.SetParameter(
                            activeFormAndCommands.ParameterForm.FormSettings.OutParameterName,
                            parameterDefinition is null ? newFormData : newFormData.Restore(parameterDefinition.Type),
                            runtimeParameter: true);
                    }
                }
                catch (Exception e)
                {
                    // Same rule as in SaveFormAsync: a correctly set status is kept, and any other
                    // failure records Unlock before rethrowing.
                    if (e is ProcessExecutionException {ProcessStatusWasCorrectlySet: true})
                        throw;

                    unlockContext.SetProcessStatus(ProcessStatusToSet.Unlock);
                    throw;
                }

                // This call sits outside the inner try, so its exceptions are not caught by that
                // handler. It asks the runtime to set the status for execution itself, and its
                // errors reach the caller after the finally block runs.
                var executionResult = await WorkflowRuntime.ExecuteCommandInternalAsync(command, processInstance,
                        parameters.IdentityId, parameters.ImpersonatedIdentityId ?? parameters.IdentityId, token,
                        setStatusForExecution: true);
                // A non-blank message is returned as an error even if the command was executed.
                if (!string.IsNullOrWhiteSpace(executionResult.Message))
                    return new SystemError(executionResult.Message);

                return new ExecuteFormSuccess(executionResult.WasExecuted);
            }
            finally
            {
                await unlockContext.DisposeAsync();
            }
        }

        /// <summary>
        /// Seeds the draft parameter from the in parameter and stamps it with version 0, since
        /// GenerateNewFormVersion with no argument returns 0.
        /// </summary>
        internal async Task InitDraftAsync(ProcessInstance processInstance, ProcessParameterForm processParameterForm)
        {
            var data = await processInstance
                .GetParameterAsync<DynamicParameter>(processParameterForm.FormSettings.InParameterName)
                       ?? new DynamicParameter();

            // Set DraftParameter.
            if (processParameterForm.FormSettings.InParameterName != processParameterForm.FormSettings.DraftParameterName)
            {
                // When the names differ, the draft is a clone, so the in parameter keeps its data
                // without a version property.
                var dataWithOtherVersion = data.DeepClone();
                dataWithOtherVersion[Settings.FormVersionPropertyName] = GenerateNewFormVersion();
                await SetFormDataParameterAsync(processInstance, processParameterForm.FormSettings.DraftParameterName,
                    dataWithOtherVersion);
            }
            else
            {
                // When both names are the same, the version is written into the in-parameter data
                // itself.
                data[Settings.FormVersionPropertyName] = GenerateNewFormVersion();
                await SetFormDataParameterAsync(processInstance, processParameterForm.FormSettings.InParameterName, data);
            }
        }

        internal async Task<ProcessParameterForms> GetProcessFormsAsync(ProcessInstance processInstance)
        {
            return await processInstance.GetParameterAsync<ProcessParameterForms>(Settings.FormsProcessParameterName);
        }

        /// <summary>
        /// If the parameter is not declared in the scheme, it is created with the Persistence
        /// purpose.
        /// </summary>
        internal async Task SetProcessFormsAsync(ProcessInstance processInstance, ProcessParameterForms processParameterForms)
        {
            await processInstance.SetParameterAsync(Settings.FormsProcessParameterName, processParameterForms, 
                purposeIfMissing: ParameterPurpose.Persistence);
        }

        /// <summary>
        /// Versions are compared as strings, so a stored number 5 and a submitted "5" match. A
        /// missing or blank value on either side is an error.
        /// </summary>
        private SuccessOrError AssertFormDataVersion(FormKey key, dynamic newFormData, dynamic existingFormData)
        {
            string? newFormVersionStr = newFormData[Settings.FormVersionPropertyName]?.ToString();
            var existingFormVersionStr = existingFormData[Settings.FormVersionPropertyName]?.ToString();

            if (string.IsNullOrWhiteSpace(newFormVersionStr))
                return new SystemError("Form " + key.FullName + ". Form version is not found in new form data.");

            if (string.IsNullOrWhiteSpace(existingFormVersionStr))
                return new SystemError("Form " + key.FullName + ". Form version is not found in new existing data.");

            if (existingFormVersionStr != newFormVersionStr)
                return new SystemError($"Form {key.FullName}. Form version mismatch. Existing form version: '{existingFormVersionStr}', " +
                                       $"new form version: '{newFormVersionStr}'.");

            return Success.Value;
        }

        /// <summary>
        /// A parameter declared in the scheme receives the data restored to its declared type. An
        /// undeclared one is stored as the DynamicParameter itself, with the Persistence purpose.
        /// </summary>
        private async Task SetFormDataParameterAsync(ProcessInstance processInstance, string parameterName, DynamicParameter dynamicParameter)
        {
            // SingleOrDefault throws if the scheme declares the same name twice.
            var parameterDefinition = processInstance.ProcessScheme.Parameters.SingleOrDefault(p => p.Name == parameterName);
            if (parameterDefinition == null)
            {
                await processInstance.SetParameterAsync(parameterName, dynamicParameter, ParameterPurpose.Persistence);
                return;
            }

            object value = dynamicParameter.Restore(parameterDefinition.Type);
            await processInstance.SetParameterAsync(parameterName, value);
        }

        /// <summary>
        /// Picks the one form the request refers to among those available for the current activity,
        /// together with the available commands tied to it.
        /// </summary>
        private async Task<FindFormResult> GetActiveFormAsync(GetSpecificFormParameters parameters, ProcessInstance processInstance,
            bool missingCommandsIsError, CancellationToken token = default)
        {
            // Unlike GetExecutableFormsAsync, no culture is passed here, so command names are not
            // localized.
            var processInstanceTree = await WorkflowRuntime.GetProcessInstancesTreeAsync(processInstance, token);

            var findResult = await GetAvailableFormsAsync(parameters, processInstance, processInstanceTree, missingCommandsIsError,
                cultureInfo: null, token);
            if (findResult.IsSystemError)
                return findResult.SystemError;

            var formsAndCommands = findResult.AsSuccess;
            ProcessParameterForm? form;
            // With no requested version, a versionless form setting wins; otherwise the highest
            // version is taken. For example, settings versions 1 and 3 for the name give 3.
            if (parameters.FormKey.FormVersion is null)
            {
                var formsByName = formsAndCommands.Forms.Where(f => f.FormSettings.FormName == parameters.FormKey.FormName).ToList();
                form = formsByName.FirstOrDefault(f => f.FormSettings.FormVersion is null) ??
                       formsByName.OrderByDescending(f => f.FormSettings.FormVersion).FirstOrDefault();
            }
            else
            {
                // With a requested version, an exact match is preferred, then a versionless
                // setting of the same name. A setting with another version is never chosen.
                form = formsAndCommands.Forms.FirstOrDefault(f =>
                    f.FormSettings.FormName == parameters.FormKey.FormName &&
                    f.FormSettings.FormVersion == parameters.FormKey.FormVersion) ??
                    formsAndCommands.Forms.FirstOrDefault(f => f.FormSettings.FormName == parameters.FormKey.FormName &&
                                                               f.FormSettings.FormVersion is null);
            }

            if (form == null)
                return new SystemError("Form " + parameters.FormKey.FullName + " not found.");

            // A form found with none of its associated commands available is still an error, even
            // when missing commands are otherwise tolerated.
            var allowedCommands = formsAndCommands.Commands.Where(c =>
                form.FormSettings.AssociatedCommands.Any(ac => ac.CommandName == c.CommandName)).ToImmutableList();
            if (allowedCommands.IsEmpty)
                return new SystemError("Commands not found for form '" + parameters.FormKey.FullName + "'.");

            return new FormAndCommands(form, allowedCommands);
        }

        /// <summary>
        /// Checks run in a fixed order: forms parameter, available commands, forms for the current
        /// activity, then forms tied to those commands. The flag decides whether each empty result
        /// is an empty success or an error.
        /// </summary>
        private async Task<FindFormsResult> GetAvailableFormsAsync(AccessFormParameters parameters, ProcessInstance processInstance,
            ProcessInstancesTree processInstanceTree,
            bool missingCommandsIsError, CultureInfo? cultureInfo = null, CancellationToken token = default)
        {
            var workflowForms = await processInstance.GetParameterAsync<ProcessParameterForms>(Settings.FormsProcessParameterName);
            // A missing forms parameter is an error whatever the missingCommandsIsError flag says.
            if (workflowForms == null)
            {
                return new SystemError($"Parameter '{Settings.FormsProcessParameterName}' is not set in process '{parameters.ProcessId}'.");
            }

            // The same identity is passed both as the only actor and as the impersonated identity,
            // along with the name filter and condition check from the parameters.
            var processCommands = await WorkflowRuntime.GetCommandsAsync(processInstance, new[] { parameters.IdentityId },
                parameters.CommandNameFilter, parameters.IdentityId, processInstanceTree,
                cultureInfo, token, parameters.ConditionCheck);
            if (!processCommands.Any())
            {
                if (!missingCommandsIsError)
                    return new FormsAndCommands(ImmutableList<ProcessParameterForm>.Empty, ImmutableList<WorkflowCommand>.Empty);

                // With a name filter set, the error names the missing command instead of reporting
                // no commands at all.
                if (parameters.CommandNameFilter != null)
                {
                    return new SystemError($"Command '{parameters.CommandNameFilter}' not found for process '{parameters.ProcessId}'.");
                }

                return new SystemError($"Commands not found for process '{parameters.ProcessId}'.");
            }

            // Only the forms configured for the instance's current activity are considered.
            var forms = workflowForms.GetForms(processInstance.CurrentActivityName);

            if (!forms.Any())
            {
                if (!missingCommandsIsError)
                    return new FormsAndCommands(ImmutableList<ProcessParameterForm>.Empty, ImmutableList<WorkflowCommand>.Empty);

                return new SystemError($"Forms not found for current activity of process '{parameters.ProcessId}'.");
            }

            // A form is kept if at least one of its associated commands is among the available
            // ones.
            var formsByCommands = forms.Where(f => processCommands.Any(c =>
                    f.FormSettings.AssociatedCommands.Any(ac => ac.CommandName == c.CommandName)))
                .ToImmutableList();

            if (!formsByCommands.Any())
            {
                if (!missingCommandsIsError)
                    return new FormsAndCommands(ImmutableList<ProcessParameterForm>.Empty, ImmutableList<WorkflowCommand>.Empty);

                return new SystemError($"Forms not found for current activity of process '{parameters.ProcessId}' and current commands.");
            }

            // The full command list is returned unfiltered; callers narrow it to each form's
            // associated commands.
            return new FormsAndCommands(formsByCommands, processCommands.ToImmutableList());
        }

        /// <summary>
        /// Null gives 0 and any other value gives the next number, for example 7 becomes 8.
        /// int.MaxValue also gives 0, so the counter wraps around instead of overflowing.
        /// </summary>
        private int GenerateNewFormVersion(int? oldVersion = null)
        {
            if (oldVersion == null || oldVersion == int.MaxValue)
                return 0;

            return oldVersion.Value + 1;
        }
    }
}
