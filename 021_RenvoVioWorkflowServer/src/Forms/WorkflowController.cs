/*
 * Serves form requests for workflow schemes and their process instances. ProcessingAsync resolves
 * the scheme and form from the request options. It then calls ProcessingInstanceAsync when the Id
 * parses as a process GUID, and ProcessingSchemeAsync otherwise. The scheme path returns the start
 * form with the scheme's initial commands, or on POST creates an instance, may run a starting
 * command, and answers with a redirect path. The instance path renders the form with state,
 * commands and history on GET, saves data or executes a command on POST, and deletes on DELETE,
 * each after its own Authorization check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

using Newtonsoft.Json;

using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.WorkflowServer.Identity;
using RenvoVio.WorkflowServer.Model;

using SecurityIdentityExtensions = IdentityServer4.Extensions.PrincipalExtensions;

namespace RenvoVio.WorkflowServer.Forms
{
    /// <summary>
    /// Holds only static request handlers; every method receives the runtime and request data as
    /// arguments.
    /// </summary>
    public class WorkflowController
    {
        /// <summary>
        /// Entry point for a form request. options.Name must hold the scheme code, and an empty
        /// name throws before anything is loaded. isTemplateRequest and embedded are passed
        /// unchanged to the scheme or instance handler.
        /// </summary>
        public static async Task<ServerResponse> ProcessingAsync(WorkflowServerRuntime serverRuntime, RequestOptions options, ClaimsPrincipal user, bool isTemplateRequest, bool embedded)
        {
            if (string.IsNullOrEmpty(options.Name))
            {
                throw new Exception("The scheme is not found!");
            }

            Form form;

            // A non-empty Id that parses as a GUID is treated as an existing process. The form
            // chosen for that process wins, and the scheme's default form is used only when that
            // lookup returns null.
            if (!string.IsNullOrEmpty(options.Id) && Guid.TryParse(options.Id, out var processId))
            {
                var processInstance = await serverRuntime.WorkflowRuntime.GetProcessInstanceAndFillProcessParametersAsync(processId).ConfigureAwait(false);
                form = await FormOperations.GetFormForProcessAsync(serverRuntime, processInstance, options.UserId).ConfigureAwait(false);

                if (form == null)
                {
                    var scheme = await DatabaseOperations.GetSchemeAsync(serverRuntime.WorkflowRuntime, options.Name).ConfigureAwait(false);

                    if (scheme == null)
                    {
                        throw new Exception("The scheme " + options.Name + " is not found!");
                    }

                    var formName = FormOperations.GetFormName(scheme);
                    form = await FormOperations.GetFormAsync(serverRuntime, formName).ConfigureAwait(false);
                }
                
                return await ProcessingInstanceAsync(serverRuntime, options, form, processInstance, user, isTemplateRequest, embedded).ConfigureAwait(false);
            }

            // Here the Id is not a process GUID, so it becomes the command name unless a Command
            // was given; for example, Id "approve" with no Command becomes Command "approve". Id
            // is then cleared so later code cannot mistake it for a process.
            if (options.Command == null)
            {
                options.Command = options.Id;
            }
            options.Id = null;

            var worfklowScheme = await DatabaseOperations.GetSchemeAsync(serverRuntime.WorkflowRuntime, options.Name).ConfigureAwait(false);
            if (worfklowScheme == null)
            {
                throw new Exception("The scheme " + options.Name + " is not found!");
            }
            
            var cardFormName = FormOperations.GetFormName(worfklowScheme);
            form = await FormOperations.GetFormAsync(serverRuntime, cardFormName).ConfigureAwait(false);

            // Unlike the instance path there is no further fallback, so a scheme whose form cannot
            // be found is an error.
            if (form == null)
            {
                throw new Exception($"The '{cardFormName}' form is not found for '{worfklowScheme.Code}' scheme.");
            }

            // flowName is null on this path, so ProcessingSchemeAsync describes the target as a
            // plain workflow named by the scheme code.
            return await ProcessingSchemeAsync(serverRuntime, options, worfklowScheme, form, user, null, isTemplateRequest, embedded).ConfigureAwait(false);
        }

        /// <summary>
        /// Handles requests that target a scheme rather than a process. The order of checks
        /// matters: a non-template GET is answered before any authorization. Next, auto-start or
        /// command requests are handled. Only the remaining requests reach the view check and the
        /// start form.
        /// </summary>
        public static async Task<ServerResponse> ProcessingSchemeAsync(WorkflowServerRuntime runtime, RequestOptions options, WorkflowScheme scheme, Form form, ClaimsPrincipal user, string flowName, bool isTemplateRequest, bool embedded)
        {
            // A GET that is not a template request gets FormManager's bootstrap response instead
            // of form content.
            if (!isTemplateRequest && CheckRequestMethod(options, "GET"))

            {
                return await runtime.FormManager.GetBootstrapAsync().ConfigureAwait(false);
            }

            // An auto-start scheme or an explicit command skips the start form. POST creates the
            // instance, and any other method gets a JSON description of what would be launched.
            if (scheme.AutoStart || !string.IsNullOrEmpty(options.Command))
            {
                if (CheckRequestMethod(options, "POST"))
                {
                    return await CreateInstanceAndRedirectResponse(runtime, scheme, form, options, user, flowName).ConfigureAwait(false);
                }

                // The JSON reports type "workflow" when flowName is null or blank and "flow"
                // otherwise. It uses flowName, or the scheme code when flowName is null, as the
                // name, and defaults the command to "launch".
                return new StringServerResponse(JsonConvert.SerializeObject(new { flowName = new { flow = new { type = string.IsNullOrWhiteSpace(flowName) ? "workflow" : "flow", name = flowName ?? scheme.Code }, command = options.Command ?? "launch" } }), "application/json");
            }

            if (!Authorization.AuthorizeView(user, form, runtime.FormManager))
            {
                return new EmptyServerResponse(401);
            }

            // The start form receives the scheme code plus the scheme's initial commands, each
            // reduced to classifier, command name, localized name and parameters.
            var parameters = new Dictionary<string, object>();
            parameters.Add("SchemeCode", scheme.Code);

            var commands = await runtime.WorkflowRuntime.GetInitialCommandsAsync(scheme.Code).ConfigureAwait(false);

            var result = new List<object>();

            foreach (var command in commands)
            {
                result.Add(new { classifier = command.Classifier, commandName = command.CommandName, localizedName = command.LocalizedName, parameters = command.Parameters });
            }

            parameters.Add("commands", result);
            return await runtime.FormManager.GetResultFormAsync(form, embedded, parameters).ConfigureAwait(false);
        }

        /// <summary>
        /// Creates a new process for the scheme and returns a JSON redirect to it. Create
        /// permission is checked first, so an unauthorized user causes no command lookup and no
        /// instance.
        /// </summary>
        private static async Task<ServerResponse> CreateInstanceAndRedirectResponse(WorkflowServerRuntime runtime, WorkflowScheme scheme, Form formObj, RequestOptions options, ClaimsPrincipal user, string flowName)
        {
            if (!Authorization.AuthorizeCreate(user, formObj, runtime.FormManager))
            {
                return new EmptyServerResponse(401);
            }

            WorkflowCommand wfCommand = null;
            // An empty command or "launch" means create only. Any other name must exactly match
            // one of the scheme's initial commands, or the method throws before anything is
            // created.
            if (!string.IsNullOrEmpty(options.Command) && options.Command != "launch")
            {
                var commands = await runtime.WorkflowRuntime.GetInitialCommandsAsync(scheme.Code).ConfigureAwait(false);
                foreach (var command in commands)
                {
                    if (command.CommandName == options.Command)
                    {
                        wfCommand = command;
                        break;
                    }
                }

                if (wfCommand is null)
                {
                    throw new Exception("The command " + options.Command + " is not found!");
                }
            }

            // The process id is generated here so the redirect path and the command below can both
            // refer to the new instance; the user's identity from GetIdentity is stored with it.
            var processId = Guid.NewGuid();
            var createInstanceParams = new CreateInstanceParams(scheme.Code, processId)
            {
                IdentityId = user.GetIdentity(),
            };

            // Form data is added as initial persistent parameters, so it is stored before any
            // command runs; a non-empty flowName is stored as one more persistent parameter.
            SaveDataToInitialParameters(createInstanceParams, formObj, options.GetParameter("data"));

            if (!string.IsNullOrEmpty(flowName))
            {
                createInstanceParams.AddPersistentParameter("flowName", flowName);
            }
            
            await runtime.CreateInstanceAsync(createInstanceParams).ConfigureAwait(false);
            await runtime.WorkflowRuntime.GetProcessInstanceAndFillProcessParametersAsync(processId).ConfigureAwait(false); //preload process parameters

            // The matched command gets the same form data as parameters and the new process id
            // before it runs. The executing identity is the user's subject id when authenticated
            // and null otherwise.
            if (wfCommand != null)
            {
                SaveDataToCommand(wfCommand, formObj, options.GetParameter("data"));
                wfCommand.ProcessId = processId;
                await runtime.WorkflowRuntime.ExecuteCommandAsync(wfCommand, user.Identity.IsAuthenticated ? SecurityIdentityExtensions.GetSubjectId(user.Identity) : null, null).ConfigureAwait(false);
            }

            // Example: scheme code "Invoice" gives "/workflow/Invoice/" followed by the new GUID.
            var pathWorkflowList = "/workflow";
            var redirectTo = string.Format("{0}/{1}/{2}", pathWorkflowList, scheme.Code, processId);

            return new StringServerResponse(JsonConvert.SerializeObject(new { result = true, redirect = redirectTo }), "application/json");
        }

        /// <summary>
        /// Handles requests for an existing process. GET returns the bootstrap response or, for
        /// template requests, renders the form. POST saves data and may execute a command, and
        /// DELETE removes the process. Each of these branches checks its own permission (view,
        /// edit, delete) before reading or changing the process.
        /// </summary>
        public static async Task<ServerResponse> ProcessingInstanceAsync(WorkflowServerRuntime runtime, RequestOptions options, Form formObj, ProcessInstance pi, ClaimsPrincipal user, bool isTemplateRequest, bool embedded)
        {
            if (CheckRequestMethod(options, "GET"))
            {
                if (!isTemplateRequest)
                {
                    return await runtime.FormManager.GetBootstrapAsync().ConfigureAwait(false);
                }

                if (isTemplateRequest && !Authorization.AuthorizeView(user, formObj, runtime.FormManager, pi))
                {
                    return new EmptyServerResponse(401);
                }

                // Form parameters hold the process itself, its localized state name, the commands
                // available to options.UserId, the runtime and server histories, and the scheme's
                // AutoStart flag.
                var parameters = new Dictionary<string, object>();
                parameters.Add("processInstance", pi);

                var localizedstate = await runtime.WorkflowRuntime.GetLocalizedStateNameAsync(pi.ProcessId, pi.CurrentState).ConfigureAwait(false);
                parameters.Add("localizedstate", localizedstate);

                parameters.Add("commands", await runtime.WorkflowRuntime.GetAvailableCommandsAsync(pi.ProcessId, options.UserId).ConfigureAwait(false));
                parameters.Add("processHistory", await runtime.WorkflowRuntime.GetProcessHistoryAsync(pi.ProcessId).ConfigureAwait(false));
                parameters.Add("history", await DatabaseOperations.GetServerProcessHistoryAsync(runtime.WorkflowRuntime, pi.ProcessId).ConfigureAwait(false));

                var scheme = await DatabaseOperations.GetSchemeAsync(runtime.WorkflowRuntime, pi.SchemeCode).ConfigureAwait(false);
                parameters.Add("autoStart", scheme.AutoStart);

                // System-purpose process parameters go to the top level of the dictionary, parsed
                // as JSON. Because Dictionary.Add is used, a name equal to a key already present,
                // such as "commands", throws ArgumentException.
                foreach (var param in pi.ProcessParameters.Where(c => c.Purpose == ParameterPurpose.System))
                {
                    parameters.Add(param.Name, DynamicParameter.ParseJson(param.Value?.ToString()));
                }

                // Every other process parameter is grouped under "FormData", also parsed from its
                // string form.
                var dataParams = new Dictionary<string, object>();
                foreach (var param in pi.ProcessParameters.Where(c => c.Purpose != ParameterPurpose.System))
                {
                    dataParams.Add(param.Name, DynamicParameter.ParseJson(param.Value?.ToString()));
                }

                parameters.Add("FormData", dataParams);

                return await runtime.FormManager.GetResultFormAsync(formObj, embedded, parameters).ConfigureAwait(false);
            }

            // Default response body, returned unchanged for POST operations other than the two
            // handled below and for methods other than POST and DELETE.
            object result = new
            {
                result = true
            };

            if (CheckRequestMethod(options, "POST"))
            {
                if (!Authorization.AuthorizeEdit(user, formObj, runtime.FormManager, pi))
                {
                    return new EmptyServerResponse(401);
                }

                var operation = options.GetOperation();
                // Operation names compare case-insensitively, so "ExecuteCommand" and
                // "executecommand" behave the same.
                if (operation.Equals("executecommand", StringComparison.InvariantCultureIgnoreCase))
                {
                    var command = options.GetParameter("command");
                    // Form data is written to the process and persisted before the command is
                    // looked up, so it is saved even when the command turns out to be unavailable.
                    SaveDataToProcessInstance(pi, formObj, options.GetParameter("data"));

                    await runtime.WorkflowRuntime.PersistenceProvider.SavePersistenceParametersAsync(pi).ConfigureAwait(false);

                    // The command must be among those available to options.UserId in the current
                    // state. Otherwise nothing runs, and the response carries result false with a
                    // message.
                    var availableCommand = (await runtime.WorkflowRuntime.GetAvailableCommandsAsync(pi.ProcessId, options.UserId).ConfigureAwait(false)).FirstOrDefault(c => c.CommandName == command);
                    if (availableCommand != null)
                    {
                        SaveDataToCommand(availableCommand, formObj, options.GetParameter("data"));
                        await runtime.WorkflowRuntime.ExecuteCommandAsync(availableCommand, options.UserId).ConfigureAwait(false);
                        result = new { result = true };
                    }
                    else
                    {
                        result = new { result = false, message = "The command " + command + " is not found!" };
                    }
                }
                else if (operation.Equals("saveform", StringComparison.InvariantCultureIgnoreCase))
                {
                    SaveDataToProcessInstance(pi, formObj, options.GetParameter("data"));

                    //We try to save changes in the DataBase
                    await runtime.WorkflowRuntime.PersistenceProvider.SavePersistenceParametersAsync(pi).ConfigureAwait(false);
                }
            }
            else if (CheckRequestMethod(options, "DELETE"))
            {
                if (!Authorization.AuthorizeDelete(user, formObj, runtime.FormManager, pi))
                {
                    return new EmptyServerResponse(401);
                }

                // Deletion goes through DeleteInstanceAsync, which adds a second access check
                // against the form's filters.
                result = await DeleteInstanceAsync(runtime.WorkflowRuntime, pi.ProcessId, options.UserId, formObj).ConfigureAwait(false);
            }

            return new JsonServerResponse(JsonConvert.SerializeObject(result), "application/json");
        }

        /// <summary>
        /// Compares the HTTP method case-insensitively, so "post" matches "POST".
        /// </summary>
        private static bool CheckRequestMethod(RequestOptions options, string method)
        {
            return options.Method.Equals(method, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Copies posted form data into process parameters. data is a JSON object, and only keys
        /// that exactly match a non-blank form field name are used. So {"Amount":5,"Extra":1} with
        /// a single field Amount sets only Amount. Nothing happens when the form, its fields or
        /// data are missing or blank.
        /// </summary>
        private static void SaveDataToProcessInstance(ProcessInstance pi, Form form, string data)
        {
            if (form != null && form.Fields != null && !string.IsNullOrWhiteSpace(data))
            {
                var dics = JsonConvert.DeserializeObject<Dictionary<string, object>>(data);
                foreach (var field in form.Fields)
                {
                    if (!string.IsNullOrWhiteSpace(field?.Name) && dics.ContainsKey(field.Name))
                    {
                        var param = pi.ProcessParameters.GetParameter(field.Name);
                        // A parameter not yet on the process keeps the raw deserialized value. An
                        // existing non-string parameter is re-parsed from the value's string form,
                        // while a string parameter keeps the raw value. Both are stored with
                        // Persistence purpose.
                        if (param == null)
                        {
                            pi.SetParameter(field.Name, dics[field.Name], ParameterPurpose.Persistence);
                        }
                        else
                        {
                            var value = param.Type != typeof(string) ? DynamicParameter.ParseJson(dics[field.Name]?.ToString()) : dics[field.Name];
                            pi.SetParameter(field.Name, value, ParameterPurpose.Persistence);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same field filtering as SaveDataToProcessInstance, but every matched value is
        /// parsed with DynamicParameter.ParseJson and set on the command.
        /// </summary>
        private static void SaveDataToCommand(WorkflowCommand command, Form form, string data)
        {
            if (form != null && form.Fields != null && !string.IsNullOrWhiteSpace(data))
            {
                var dics = JsonConvert.DeserializeObject<Dictionary<string, object>>(data);
                foreach (var field in form.Fields)
                {
                    if (!string.IsNullOrWhiteSpace(field?.Name) && dics.ContainsKey(field.Name))
                    {
                        var value = DynamicParameter.ParseJson(dics[field.Name]?.ToString());
                        command.SetParameter(field.Name, value, false);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same field filtering again; matched values are parsed and added as persistent
        /// parameters of the instance being created.
        /// </summary>
        private static void SaveDataToInitialParameters(CreateInstanceParams createInstanceParams, Form form, string data)
        {
            if (form != null && form.Fields != null && !string.IsNullOrWhiteSpace(data))
            {
                var dics = JsonConvert.DeserializeObject<Dictionary<string, object>>(data);
                foreach (var field in form.Fields)
                {
                    if (!string.IsNullOrWhiteSpace(field?.Name) && dics.ContainsKey(field.Name))
                    {
                        var value = DynamicParameter.ParseJson(dics[field.Name]?.ToString());
                        createInstanceParams.AddPersistentParameter(field.Name, value);
                    }
                }
            }
        }

        /// <summary>
        /// Adds computed values to rows of an instance list. Only columns whose lower-case form
        /// appears in calculated are filled. The branches then compare the exact names
        /// "localizedstate" and "commands", so any other selected column is added with null.
        /// </summary>
        public static Task FillCalculatedColumns(WorkflowRuntime runtime, string[] columns, string[] calculated, GetInstancesResults data, string identityId)
        {
            var calculatedColumns = columns.Where(c => calculated.Contains(c.ToLower())).ToArray();

            // Nothing is done for an empty list or when no columns are selected. Rows are
            // processed in parallel, and the method blocks until all finish before returning an
            // already completed task.
            if (data.items != null && data.items.Count > 0 && calculatedColumns.Length > 0)
            {
                System.Threading.Tasks.Parallel.ForEach(data.items, item =>
                {
                    // Rows without a Guid "Id" value are left unchanged.
                    if (item.ContainsKey("Id") && item["Id"] is Guid)
                    {
                        var processId = (Guid)item["Id"];
                        foreach (var column in calculatedColumns)
                        {
                            // ReSharper disable once TooWideLocalVariableScope
                            object val = null;
                            // The localized state needs the row's StateName; without it the column
                            // is still added, with null.
                            if (column == "localizedstate" && item.ContainsKey("StateName"))
                            {
                                var stateName = item["StateName"]?.ToString();
                                val = runtime.GetLocalizedStateName(processId, stateName);
                            }
                            else if (column == "commands")
                            {
                                // A failure while reading commands leaves the value null instead
                                // of failing the whole list.
                                try
                                {
                                    val = runtime.GetAvailableCommands(processId, identityId);
                                }
                                catch
                                {
                                }
                            }

                            item.Add(column, val);
                        }
                    }
                });
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Deletes a process only when userId can see it under the form's schemes, data type and
        /// draft, in-progress and final filters. The lookup is narrowed to processId, so a count
        /// above zero means that exact process passed. The result is true with a null message on
        /// success, or false with the access message.
        /// </summary>
        public static async Task<object> DeleteInstanceAsync(WorkflowRuntime runtime, Guid processId, string userId, Form form)
        {
            string error = null;

            DatabaseOperationsInstanceOptions options = new DatabaseOperationsInstanceOptions
            {
                Schemes = form.Schemes,
                FormData = form.Type,
                DataDraft = form.DataDraft,
                DataInProgress = form.DataInProgress,
                DataFinal = form.DataFinal,
                IdentityId = userId,
                ProcessId = processId
            };

            if ((await DatabaseOperations.GetInstancesAsync(runtime, options).ConfigureAwait(false)).count > 0)
            {
                await runtime.DeleteInstanceAsync(processId).ConfigureAwait(false);
            }
            else
            {
                error = "You don't have access to delete the process!";
            }

            return new
            {
                result = string.IsNullOrEmpty(error),
                message = error
            };
        }
    }
}
