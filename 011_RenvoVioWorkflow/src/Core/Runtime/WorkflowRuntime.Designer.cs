using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenvoVio.Workflow.Core.CodeActions;
using RenvoVio.Workflow.Core.Designer;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Logging;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime.CodeAutocomplete;

namespace RenvoVio.Workflow.Core.Runtime
{
    public sealed partial class WorkflowRuntime
    {
        /// <summary>
        /// Serves one request of the designer. The operation is read from the "operation" value: one
        /// of Operations, or the name of an action added by RegisterDesignerAction. The response
        /// is text, JSON for everything but a downloaded scheme. With catchExceptions an error is
        /// returned as its message with isException set; otherwise it is thrown.
        /// </summary>
        public async Task<(string response, bool isException)> DesignerAPIAsync(NameValueCollection parameters, Stream fileStream = null,
            bool catchExceptions = false)
        {
            if (parameters == null)
                throw new ArgumentNullException(nameof(parameters));

            try
            {
                return (await DesignerOperationAsync(parameters, fileStream).ConfigureAwait(false), false);
            }
            catch (Exception ex) when (catchExceptions)
            {
                LogExceptionIfLoggerExists(ex, "Designer API error", new Dictionary<string, string>
                {
                    { WorkflowLoggingKeys.RuntimeId, Id },
                    { "Operation", parameters[RequestElements.operation.ToString()] }
                });

                return (GetDesignerErrorMessage(ex), true);
            }
        }

        private async Task<string> DesignerOperationAsync(NameValueCollection parameters, Stream fileStream)
        {
            var operationName = parameters[RequestElements.operation.ToString()];
            if (string.IsNullOrEmpty(operationName))
                throw new ArgumentException("The 'operation' parameter is not set.");

            var tenantId = parameters[RequestElements.TenantId.ToString()];
            if (string.IsNullOrEmpty(tenantId))
                tenantId = null;

            // Registered actions come first, so a plugin can serve a name of its own; the enum
            // names are all lowercase, as the designer sends them.
            IDesignerAction action;
            lock (_designerActions)
            {
                _designerActions.TryGetValue(operationName, out action);
            }

            if (action != null)
            {
                var result = await action.ExecuteDesignerApi(new DesignerRequest
                {
                    Form = parameters,
                    TenantId = tenantId,
                    FileStream = fileStream
                }).ConfigureAwait(false);

                return result as string ?? JsonConvert.SerializeObject(result);
            }

            if (!Enum.TryParse(operationName, true, out Operations operation) || operation == Operations.notcorrect ||
                !Enum.IsDefined(typeof(Operations), operation))
                throw new ArgumentException($"Designer operation '{operationName}' is not known.");

            var schemeCode = parameters[RequestElements.schemecode.ToString()];

            switch (operation)
            {
                case Operations.exists:
                    return JsonConvert.SerializeObject(await DesignerSchemeExistsAsync(schemeCode, tenantId).ConfigureAwait(false));
                case Operations.load:
                    return JsonConvert.SerializeObject(await DesignerLoadAsync(parameters, schemeCode, tenantId).ConfigureAwait(false));
                case Operations.save:
                    return JsonConvert.SerializeObject(await DesignerSaveAsync(parameters, schemeCode, tenantId).ConfigureAwait(false));
                case Operations.uploadscheme:
                    return JsonConvert.SerializeObject(DesignerUploadScheme(fileStream, tenantId));
                case Operations.downloadscheme:
                    return Builder.Serialize(GetDesignerProcessDefinition(parameters, tenantId));
                case Operations.compile:
                    return JsonConvert.SerializeObject(DesignerCompile(parameters, tenantId));
                case Operations.getpluginsnames:
                    return JsonConvert.SerializeObject(Plugins.Select(p => p.Name).ToList());
                case Operations.getcustomactivities:
                    return JsonConvert.SerializeObject(CustomActivities.Where(a => !a.Disabled).ToList());
                case Operations.getprocesshistorypage:
                    return JsonConvert.SerializeObject(await DesignerProcessHistoryPageAsync(parameters).ConfigureAwait(false));
                case Operations.getprocesslogs:
                    return JsonConvert.SerializeObject(ProcessLogger == null
                        ? new List<ProcessLogEntry>()
                        : await ProcessLogger.ReadAllAsync(Guid.Parse(parameters[RequestElements.processid.ToString()])).ConfigureAwait(false));
                case Operations.getautocompletesuggestions:
                    return JsonConvert.SerializeObject(DesignerAutocompleteProvider.GetAutocompleteSuggestions(
                        Enum.Parse<SuggestionCategory>(parameters[RequestElements.category.ToString()], true), parameters[RequestElements.value.ToString()], schemeCode));
                case Operations.getcodeactionparameter:
                    return JsonConvert.SerializeObject(DesignerParameterFormatProvider.GetFormat(
                        Enum.Parse<CodeActionType>(parameters[RequestElements.type.ToString()], true), parameters[RequestElements.name.ToString()], schemeCode));
                case Operations.getcodeautocomplete:
                    return JsonConvert.SerializeObject(DesignerCodeAutocomplete(parameters));
                case Operations.getcalendars:
                    return JsonConvert.SerializeObject(_calendars.Keys.ToList());
                case Operations.deleteglobalcodeaction:
                    await PersistenceProvider.DeleteGlobalParametersAsync(GlobalCodeActionsParameterType, parameters[RequestElements.name.ToString()]).ConfigureAwait(false);
                    await CompileGlobalCodeActionsAsync(true).ConfigureAwait(false);
                    return JsonConvert.SerializeObject(true);
                default:
                    throw new NotSupportedException($"Designer operation '{operation}' is not served by this runtime.");
            }
        }

        private async Task<bool> DesignerSchemeExistsAsync(string schemeCode, string tenantId)
        {
            if (string.IsNullOrEmpty(schemeCode))
                throw new ArgumentException("The 'schemecode' parameter is not set.");

            try
            {
                return await Builder.GetProcessSchemeForDesignerAsync(schemeCode, tenantId).ConfigureAwait(false) != null;
            }
            catch (SchemeNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// With a process id, the scheme the process runs on with the process's displayed state
        /// (ProcessDisplayedState); otherwise the designer scheme of the code, or a new empty scheme
        /// of that name when none is stored.
        /// </summary>
        private async Task<object> DesignerLoadAsync(NameValueCollection parameters, string schemeCode, string tenantId)
        {
            var processIdValue = parameters[RequestElements.processid.ToString()];
            if (!string.IsNullOrEmpty(processIdValue))
            {
                if (!Guid.TryParse(processIdValue, out var processId))
                    throw new ArgumentException($"The 'processid' parameter '{processIdValue}' is not a Guid.");

                var processInstance = await GetProcessInstanceAndFillProcessParametersAsync(processId).ConfigureAwait(false);
                var displayedState = await ProcessDisplayedStateGenerator.GenerateAsync(this, processInstance).ConfigureAwait(false);
                var scheme = JObject.FromObject(processInstance.ProcessScheme);
                scheme["ProcessDisplayedState"] = JToken.Parse(displayedState.GetSerializedValue());
                return scheme;
            }

            if (string.IsNullOrEmpty(schemeCode))
                throw new ArgumentException("The 'schemecode' parameter is not set.");

            try
            {
                return await Builder.GetProcessSchemeForDesignerAsync(schemeCode, tenantId).ConfigureAwait(false);
            }
            catch (SchemeNotFoundException)
            {
                return new ProcessDefinition { Name = schemeCode, TenantId = tenantId };
            }
        }

        /// <summary>
        /// Saves the scheme sent in "data" under the code (the name of the scheme when no code is
        /// given) after the build steps pass, and answers with the outcome; a saved scheme is
        /// returned as stored. The process schemes of the code become obsolete, so new processes
        /// get the saved version and running ones are updated to it.
        /// </summary>
        private async Task<object> DesignerSaveAsync(NameValueCollection parameters, string schemeCode, string tenantId)
        {
            var processDefinition = GetDesignerProcessDefinition(parameters, tenantId);
            if (string.IsNullOrEmpty(schemeCode))
                schemeCode = processDefinition.Name;
            if (string.IsNullOrEmpty(schemeCode))
                throw new ArgumentException("The 'schemecode' parameter is not set.");

            var (success, errors, failedStep) = await Builder.SaveProcessSchemeAsync(schemeCode, processDefinition).ConfigureAwait(false);
            if (!success)
            {
                return new { IsSuccess = false, Errors = errors ?? new List<string>(), FailedStep = failedStep };
            }

            await Builder.SetSchemeIsObsoleteAsync(schemeCode, processDefinition.TenantId).ConfigureAwait(false);

            var saved = await Builder.GetProcessSchemeForDesignerAsync(schemeCode, tenantId).ConfigureAwait(false);
            return new { IsSuccess = true, Scheme = saved ?? processDefinition };
        }

        /// <summary>
        /// Parses an uploaded scheme file; nothing is saved, the designer shows the result.
        /// </summary>
        private ProcessDefinition DesignerUploadScheme(Stream fileStream, string tenantId)
        {
            if (fileStream == null)
                throw new ArgumentException("No scheme file was uploaded.");

            string text;
            using (var reader = new StreamReader(fileStream))
            {
                text = reader.ReadToEnd();
            }

            var processDefinition = Builder.Parse(text);
            processDefinition.TenantId ??= tenantId;
            return processDefinition;
        }

        /// <summary>
        /// Compiles the code actions of the scheme sent in "data", the local ones with the common
        /// usings of the scheme and the global ones on their own, and returns every error by code
        /// action name.
        /// </summary>
        private object DesignerCompile(NameValueCollection parameters, string tenantId)
        {
            var processDefinition = GetDesignerProcessDefinition(parameters, tenantId);
            var codeActions = processDefinition.CodeActions ?? new List<CodeActionDefinition>();

            CodeActionsCompiller.CompileCodeActions(processDefinition.CodeActionsCommonUsings, codeActions.Where(ca => !ca.IsGlobal).ToList(),
                processDefinition.Name ?? "Designer", false, out var errors);
            CodeActionsCompiller.CompileGlobalCodeActions(codeActions.Where(ca => ca.IsGlobal).ToList(), false, out var globalErrors);

            foreach (var error in globalErrors.Where(e => !errors.ContainsKey(e.Key)))
            {
                errors.Add(error.Key, error.Value);
            }

            return new { Success = !errors.Any(), Errors = errors };
        }

        /// <summary>
        /// One page of the history of the process in "processidforrequest" (or "processid"); the
        /// page size defaults to DesignerProcessHistoryPageSize.
        /// </summary>
        private async Task<object> DesignerProcessHistoryPageAsync(NameValueCollection parameters)
        {
            var processIdValue = parameters[RequestElements.processidforrequest.ToString()] ?? parameters[RequestElements.processid.ToString()];
            if (!Guid.TryParse(processIdValue, out var processId))
                throw new ArgumentException($"The 'processidforrequest' parameter '{processIdValue}' is not a Guid.");

            var pageIndex = int.TryParse(parameters[RequestElements.pagingindex.ToString()], out var index) && index > 0 ? index : 1;
            var pageSize = int.TryParse(parameters[RequestElements.pagingsize.ToString()], out var size) && size > 0
                ? size
                : Settings.DesignerProcessHistoryPageSize;

            var history = await GetProcessHistoryAsync(processId, new Paging(pageIndex, pageSize)).ConfigureAwait(false);
            var count = await GetProcessHistoryCountAsync(processId).ConfigureAwait(false);
            return new { ProcessHistory = history, ProcessHistoryCount = count };
        }

        /// <summary>
        /// The script editor's completion of the AutocompleteRequest sent as JSON in "data", answered
        /// as the autocomplete hub answers it.
        /// </summary>
        private object DesignerCodeAutocomplete(NameValueCollection parameters)
        {
            var request = JsonConvert.DeserializeObject<AutocompleteRequest>(parameters[RequestElements.data.ToString()] ?? "{}");
            CodeAutocompleteProvider.RunInitTask();
            return new { id = request.Id, data = CodeAutocompleteProvider.Get(request.Pattern, request.Usings, request.Variables) };
        }

        /// <summary>
        /// The scheme the designer sent as JSON in "data", with each transition pointing at the
        /// activities of the scheme itself rather than at the copies the JSON holds.
        /// </summary>
        private ProcessDefinition GetDesignerProcessDefinition(NameValueCollection parameters, string tenantId)
        {
            var data = parameters[RequestElements.data.ToString()];
            if (string.IsNullOrEmpty(data))
                throw new ArgumentException("The 'data' parameter is not set.");

            var processDefinition = JsonConvert.DeserializeObject<ProcessDefinition>(data)
                                    ?? throw new ArgumentException("The 'data' parameter holds no scheme.");

            processDefinition.TenantId ??= tenantId;

            foreach (var transition in processDefinition.Transitions ?? new List<TransitionDefinition>())
            {
                transition.From = processDefinition.Activities?.FirstOrDefault(a => a.Name == transition.From?.Name) ?? transition.From;
                transition.To = processDefinition.Activities?.FirstOrDefault(a => a.Name == transition.To?.Name) ?? transition.To;
            }

            return processDefinition;
        }

        private static string GetDesignerErrorMessage(Exception exception)
        {
            var messages = new List<string>();
            for (var current = exception; current != null; current = current.InnerException)
            {
                messages.Add(current.Message);
            }

            return string.Join(" ", messages.Distinct());
        }
    }
}
