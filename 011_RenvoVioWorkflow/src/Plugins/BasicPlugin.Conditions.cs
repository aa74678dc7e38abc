/*
 * Supplies workflow conditions for process instances and registers the descriptions, form
 * templates and parameter-format callbacks that describe this plugin's actions and conditions. The
 * two approval conditions load process history through the runtime and require that each named
 * user, given directly or resolved from roles through UsersInRoleAsync, appears as executor or
 * actor of a non-reverse transition. The HTTP condition builds a client from its parameters, sends
 * GET or POST, and compares the response body, or one top-level JSON field of it, with a control
 * value, optionally storing the response in the process. The Initial* methods fill the plugin's
 * lookup tables keyed by action or condition.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Plugins.ApproversProvider;
using RenvoVio.Workflow.Plugins.BasicsPlugin;
using RenvoVio.Workflow.Plugins.CustomWorkflowProviders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Plugins
{
    public partial class BasicPlugin : WorkflowPluginWithRuleProvider<
        BasicsPlugin.ActionsBasicPlugin,
        BasicsPlugin.ActionsAsyncBasicPlugin,
        BasicsPlugin.ConditionsBasicPlugin,
        BasicsPlugin.ConditionsAsyncBasicPlugin,
        BasicsPlugin.RulesBasicPlugin,
        BasicsPlugin.RulesAsyncBasicPlugin>
    {
        /// <summary>
        /// Returns true only when history exists, the roles resolve to at least one user, and every
        /// resolved user, not just one, has a non-reverse transition as executor or actor; the
        /// token is not used.
        /// </summary>
        public virtual async Task<bool> ConditionIsApprovedByRolesAsync(ProcessInstance processInstance, WorkflowRuntime runtime,
            Dictionary<string, string> parameters, CancellationToken token)
        {
            // History is loaded and checked before UsersInRoleAsync is tested, so a process with
            // no history returns false even when the role delegate is not set.
            var history = await runtime.GetProcessHistoryAsync(processInstance.ProcessId).ConfigureAwait(false);

            if (!history.Any())
            {
                return false;
            }

            var separator = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Separator, ",");
            // Roles come from the Roles parameter, falling back to ActionParameter, and are split
            // on Separator (default ","); for example "Manager,Clerk" gives two roles, each
            // resolved separately below.
            var roles = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Roles, ActionParameter).SplitWithTrim(separator);

            // Reached only after history proved non-empty, so a missing delegate surfaces here
            // rather than at the start.
            if (UsersInRoleAsync == null)
            {
                throw new Exception("IsApproved: Set UsersInRole property in BasicPlugin class for using roles-based conditions!");
            }

            var users = new List<string>();

            // A user listed under two roles is added twice; that does not change the outcome,
            // since each entry is checked on its own.
            foreach (var role in roles)
            {
                var usersInRole = await UsersInRoleAsync(role, processInstance).ConfigureAwait(false);

                // A role that resolves to null or to no users adds nothing; if every role is like
                // that, the check below returns false.
                if (usersInRole != null && usersInRole.Count() > 0)
                {
                    users.AddRange(usersInRole);
                }
            }

            if (!users.Any())
            {
                return false;
            }

            // All users must have approved: with a role of three users of whom two appear in
            // history, the result is false.
            foreach (var user in users)
            {
                // Transitions classified as Reverse are ignored, so a user whose only entry is a
                // rollback does not count, and matching either executor or actor identity is
                // enough.
                if (!history.Any(c => c.TransitionClassifier != TransitionClassifier.Reverse
                                      && (c.ExecutorIdentityId == user || c.ActorIdentityId == user)))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same all-users rule as the role check, but the ids come straight from the Users
        /// parameter (falling back to ActionParameter); if the split yields no users, the loop does
        /// nothing and any non-empty history gives true.
        /// </summary>
        public virtual async Task<bool> ConditionIsApprovedByUsersAsync(ProcessInstance processInstance, WorkflowRuntime runtime,
            Dictionary<string, string> parameters, CancellationToken token)
        {
            var history = await runtime.GetProcessHistoryAsync(processInstance.ProcessId).ConfigureAwait(false);

            if (!history.Any())
            {
                return false;
            }

            var separator = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Separator, ",");
            var users = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Users, ActionParameter).SplitWithTrim(separator);

            foreach (var user in users)
            {
                if (!history.Any(c => c.TransitionClassifier != TransitionClassifier.Reverse
                                      && (c.ExecutorIdentityId == user || c.ActorIdentityId == user)))
                {
                    return false;
                }
            }

            return true;
        }

        public virtual async Task<bool> ConditionCheckHttpRequestAsync(ProcessInstance processInstance, WorkflowRuntime runtime,
            Dictionary<string, string> parameters, CancellationToken token)
        {
            var url = GetParameter<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Url);
            // Post and StoreResponse are parsed with bool.Parse, so a value other than "true" or
            // "false" in any letter case throws FormatException; both default to false.
            var post = bool.Parse(GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Post,
                false.ToLowerCaseString(), false));
            var storeResponse = bool.Parse(GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.StoreResponse,
                false.ToLowerCaseString(), false));
            var resultFieldName = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.ResultFieldName);
            // The control value defaults to "true" and the comparison to CompareType.Equal, so a
            // bare condition asks whether the compared text equals "true".
            var resultFieldValue= GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.ResultFieldValue, true.ToLowerCaseString());

            var separator = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Separator, ",");
            var userName = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Username, string.Empty);
            var password = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Password, string.Empty);
            var headers = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Headers, string.Empty);

            var compareType = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.CompareType, CompareType.Equal.Name());
            var compareTypeEnum = compareType.GetValue<CompareType>(true);

            using (var handler = new HttpClientHandler())
            {
                // Credentials are attached only when a user name or a password is given; the
                // handler is disposed together with the client by the nested using blocks.
                if (!string.IsNullOrEmpty(userName) || !string.IsNullOrEmpty(password)) handler.Credentials = new NetworkCredential(userName, password);

                using (var client = new HttpClient(handler))
                {
                    // Plugin-wide RequestHeaders are added first and the per-call Headers after
                    // them; HttpHeaders.Add appends values, so a name present in both ends up
                    // carrying both values.
                    if (RequestHeaders != null)
                    {
                        foreach (var keyValuePair in RequestHeaders)
                        {
                            client.DefaultRequestHeaders.Add(keyValuePair.Key, keyValuePair.Value);
                        };
                    }

                    // Headers use the "Name=Value;Name2=Value2" form, for example
                    // "X-Key=abc;X-Mode=test"; ToDictionary throws ArgumentException when a name
                    // repeats.
                    var headersDict = headers.Parse2xNList(";", "=").ToDictionary(x => x.Item1, x => x.Item2);

                    foreach (var keyValuePair in headersDict)
                    {
                        client.DefaultRequestHeaders.Add(keyValuePair.Key, keyValuePair.Value);
                    }

                    if (post)
                    {
                        var postParams = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Parameters, string.Empty);
                        // ContentType is read with GetParameter instead of a default, and only on
                        // the POST path, so GET requests never need it.
                        var contentTypeStr = GetParameter<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.ContentType);
                        var contentTypeEnum = contentTypeStr.GetValue<ContentTypeHeaderHTTP>(true);

                        // Unlike Post and StoreResponse, this flag defaults to true, so processId
                        // and scheme are sent unless it is explicitly "false".
                        var addProcessInstanceParameters = bool.Parse(GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.AddProcessInstanceParameters,
                            true.ToLowerCaseString(), false));

                        HttpContent content;

                        if (contentTypeEnum == ContentTypeHeaderHTTP.Urlencoded)
                        {
                            // Urlencoded parameters use the same "Name=Value;Name2=Value2" form as
                            // the headers. A repeated key throws.
                            var postParamsDict = postParams.Parse2xNList(";", "=").ToDictionary(x => x.Item1, x => x.Item2);
                            // Dictionary.Add throws if Parameters already contains a "processId"
                            // or "scheme" key.
                            if (addProcessInstanceParameters)
                            {
                                postParamsDict.Add("processId", processInstance.ProcessId.ToString());
                                postParamsDict.Add("scheme", processInstance.SchemeCode);
                            }

                            // For "a=1;b=2" with the flag on, the body is
                            // a=1&b=2&processId=<id>&scheme=<code>.
                            content = new FormUrlEncodedContent(postParamsDict);
                        }
                        else
                        {
                            // Process fields are merged only when requested. Then postParams must
                            // be a JSON object, and an empty string is treated as an empty object.
                            // Otherwise the body is sent exactly as given.
                            if (addProcessInstanceParameters)
                            {
                                // JObject.Parse throws when Parameters is not a JSON object, and
                                // that exception is not caught here; for "{\"a\":1}" the result is
                                // {"a":1,"processId":"...","scheme":"..."}, with existing
                                // processId or scheme properties overwritten.
                                dynamic jsonPostParams = JObject.Parse(string.IsNullOrWhiteSpace(postParams) ? "{}" : postParams);
                                jsonPostParams.processId = processInstance.ProcessId.ToString();
                                jsonPostParams.scheme = processInstance.SchemeCode;
                                postParams = JsonConvert.SerializeObject(jsonPostParams);
                            }

                            // The media type is taken from the description attached to the
                            // ContentTypeHeaderHTTP value, and the body is encoded as UTF-8.
                            content = new StringContent(postParams, Encoding.UTF8, contentTypeEnum.Description());
                        }

                        // The POST branch returns from inside its block, so the GET below is sent
                        // only when Post is false; the cancellation token is passed on to the
                        // request.
                        using (var res = await client.PostAsync(url, content, token).ConfigureAwait(false))
                        {
                            return await CheckResponse(res).ConfigureAwait(false);
                        }
                    }

                    using (var res = await client.GetAsync(url, token).ConfigureAwait(false))
                    {
                        return await CheckResponse(res).ConfigureAwait(false);
                    }
                }
            }

            // The whole body is compared first; with ResultFieldName the answer is that JSON
            // field's comparison instead, and a body that is not a JSON object is then an error.
            async Task<bool> CheckResponse(HttpResponseMessage res)
            {
                // The cancellation token also covers reading the body.
                var result = await res.Content.ReadAsStringAsync(token).ConfigureAwait(false);

                // The raw body is stored before any parsing, so it is kept even if a later step
                // throws.
                if (storeResponse)
                {
                    await StoreResponse(result, processInstance, parameters).ConfigureAwait(false);
                }

                // For a body of "true" with the defaults, this comparison is made, JObject.Parse
                // then throws a JsonException, and with no ResultFieldName that body-level result
                // is returned unchanged.
                var requestResult = GetCompareResult(compareTypeEnum, result, resultFieldValue, separator);

                try
                {
                    var json = JObject.Parse(result);
                    if (!string.IsNullOrEmpty(resultFieldName))
                    {
                        // ContainsKey looks only at top-level property names, so the field must be
                        // a direct property of the response object.
                        if (!json.ContainsKey(resultFieldName))
                        {
                            // ArgumentException is not a JsonException, so this error passes
                            // through the catch below to the caller.
                            throw new ArgumentException($"Response result dictionary not contains parameter with name \"{resultFieldName}\"");
                        }

                        requestResult = GetCompareResult(compareTypeEnum, (string)json.SelectToken(resultFieldName), resultFieldValue, separator);
                    }

                    // Each top-level field is also stored as a Temporary parameter of its own name.
                    if (storeResponse)
                    {
                        foreach (var field in json)
                        {
                            // Each value is stored as its JToken, which keeps nested objects and
                            // arrays intact.
                            await processInstance.SetParameterAsync(field.Key, field.Value, ParameterPurpose.Temporary).ConfigureAwait(false);
                        }
                    }
                }
                catch (JsonException)
                {
                    // A non-JSON body is an error only when a field was requested; otherwise it is
                    // swallowed and the body-level comparison stands.
                    if (!string.IsNullOrEmpty(resultFieldName))
                    {
                        throw new ArgumentException("Response result is not dictionary");
                    }
                }

                return requestResult;
            }
        }

        /// <summary>
        /// Reads the Approvers process parameter under the name from
        /// ParametersBasicPlugin.Approvers; with no such parameter the result is false, otherwise
        /// it is the object's IsApproved flag. The runtime, parameters and token are not used.
        /// </summary>
        public virtual async Task<bool> ConditionIsApproveCompleteAsync(ProcessInstance processInstance, WorkflowRuntime runtime,
            Dictionary<string, string> parameters, CancellationToken token)
        {
            var approvers =
                await processInstance.GetParameterAsync<Approvers>(ParametersBasicPlugin.Approvers.GetName()).ConfigureAwait(false);
            if (approvers == null)
            {
                return false;
            }

            return approvers.IsApproved;
        }

        /// <summary>
        /// The Initial* methods fill lookup tables keyed by action or condition value; descriptions
        /// are human-readable text, templates name custom forms, and formats supply the callbacks
        /// that list each entry's parameters.
        /// </summary>
        protected virtual void InitialActionsDescriptions()
        {
            ActionsDescriptions[ActionsBasicPlugin.SetActivity] = "Setting an activity";
        }

        protected virtual void InitialActionsAsyncDescriptions()
        {
            ActionsAsyncDescriptions[ActionsAsyncBasicPlugin.ExecuteCommand] = "Execute command";
            ActionsAsyncDescriptions[ActionsAsyncBasicPlugin.SetState] = "Setting a state";
            ActionsAsyncDescriptions[ActionsAsyncBasicPlugin.SetParameter] = "Setting a process Parameter value";
            ActionsAsyncDescriptions[ActionsAsyncBasicPlugin.SendEmail] = "Sending a letter to the given e-mail";
            ActionsAsyncDescriptions[ActionsAsyncBasicPlugin.CreateProcess] = "Creating a new process by Scheme";
            ActionsAsyncDescriptions[ActionsAsyncBasicPlugin.HTTPRequest] = "Sending an HTTP(s) Request for the Given Url(GET or POST)";
            ActionsAsyncDescriptions[ActionsAsyncBasicPlugin.FillApproversUsers] = "Filling in the list of users, engaged in approval";
            ActionsAsyncDescriptions[ActionsAsyncBasicPlugin.FillApproversRoles] = "Filling in the list of roles, engaged in approval";
            ActionsAsyncDescriptions[ActionsAsyncBasicPlugin.RemoveParameter] = "Removing a Parameter.";
        }

        protected virtual void InitialActionsAsyncTemplates()
        {
            // Only HTTPRequest, SendEmail and CreateProcess get custom form names here.
            ActionsAsyncTemplates[ActionsAsyncBasicPlugin.HTTPRequest] = "customforms_basicsplugin_httprequestform";
            ActionsAsyncTemplates[ActionsAsyncBasicPlugin.SendEmail] = "customforms_basicsplugin_sendemailform";
            ActionsAsyncTemplates[ActionsAsyncBasicPlugin.CreateProcess] = "customforms_basicsplugin_createprocessform";
        }

        /// <summary>
        /// Left empty, so no synchronous condition gets a description; being virtual, a derived
        /// plugin can override it and add some.
        /// </summary>
        protected virtual void InitialConditionsDescriptions()
        {
        }

        protected virtual void InitialConditionsAsyncDescriptions()
        {
            ConditionsAsyncDescriptions[ConditionsAsyncBasicPlugin.CheckAllSubprocessesCompleted] = "Checking if all of the subprocesses created in the given process are completed";
            ConditionsAsyncDescriptions[ConditionsAsyncBasicPlugin.CheckHTTPRequest] = "Sending an HTTP(s) request to the given Url and comparing the result with the control value";
            ConditionsAsyncDescriptions[ConditionsAsyncBasicPlugin.IsApprovedByRoles] = "Checking if the given roles are listed as approved";
            ConditionsAsyncDescriptions[ConditionsAsyncBasicPlugin.IsApprovedByUsers] = "Checking if the users with the given ids are listed as approved";
            ConditionsAsyncDescriptions[ConditionsAsyncBasicPlugin.IsProcessFinish] = "Checking if a process is finished";
            ConditionsAsyncDescriptions[ConditionsAsyncBasicPlugin.IsApproveComplete] = "Checking if the approval is complete";
            ConditionsAsyncDescriptions[ConditionsAsyncBasicPlugin.CheckParameter] = "Comparing a parameter value with the given value";
            ConditionsAsyncDescriptions[ConditionsAsyncBasicPlugin.CheckApproversExist] = "Checking if approvers are exist";
        }

        protected virtual void InitialFormatsActions()
        {
            // Each format entry maps an action to a callback that returns its parameter
            // definitions.
            ActionsFormats.Add(ActionsBasicPlugin.SetActivity, FormatSetActivity);
        }

        protected virtual void InitialFormatsActionsAsync()
        {
            ActionsAsyncFormats.Add(ActionsAsyncBasicPlugin.ExecuteCommand, FormatsExecuteCommand);
            ActionsAsyncFormats.Add(ActionsAsyncBasicPlugin.SetState, FormatsSetState);
            ActionsAsyncFormats.Add(ActionsAsyncBasicPlugin.SetParameter, FormatSetParameter);
            ActionsAsyncFormats.Add(ActionsAsyncBasicPlugin.SendEmail, FormatSendEmail);
            ActionsAsyncFormats.Add(ActionsAsyncBasicPlugin.CreateProcess, FormatCreateProcess);
            ActionsAsyncFormats.Add(ActionsAsyncBasicPlugin.HTTPRequest, FormatHTTPRequest);
            ActionsAsyncFormats.Add(ActionsAsyncBasicPlugin.FillApproversUsers, FormatFillApproversUsers);
            ActionsAsyncFormats.Add(ActionsAsyncBasicPlugin.FillApproversRoles, FormatFillApproversRoles);
            ActionsAsyncFormats.Add(ActionsAsyncBasicPlugin.RemoveParameter, FormatRemoveParameter);
            ActionsAsyncFormats.Add(ActionsAsyncBasicPlugin.DeleteSubprocesses, FormatDeleteSubprocesses);
            // ClearApprovers takes no parameters, so its callback returns a new empty definition
            // list.
            ActionsAsyncFormats.Add(ActionsAsyncBasicPlugin.ClearApprovers, () => new List<CodeActionParameterDefinition>());
        }

        /// <summary>
        /// Left empty, so no synchronous condition gets a parameter format.
        /// </summary>
        protected virtual void InitialFormatsConditions()
        {
        }

        protected virtual void InitialFormatsConditionsAsync()
        {
            // The approval and HTTP conditions handled above get their parameter definitions from
            // these callbacks.
            ConditionsAsyncFormats.Add(ConditionsAsyncBasicPlugin.CheckHTTPRequest, FormatCheckHTTPRequest);
            ConditionsAsyncFormats.Add(ConditionsAsyncBasicPlugin.IsApprovedByUsers, FormatIsApprovedByUsers);
            ConditionsAsyncFormats.Add(ConditionsAsyncBasicPlugin.IsApprovedByRoles, FormatIsApprovedByRoles);
            ConditionsAsyncFormats.Add(ConditionsAsyncBasicPlugin.IsApproveComplete, FormatIsApproveComplete);
            ConditionsAsyncFormats.Add(ConditionsAsyncBasicPlugin.IsProcessFinish, FormatIsProcessFinish);
            ConditionsAsyncFormats.Add(ConditionsAsyncBasicPlugin.CheckAllSubprocessesCompleted, FormatCheckAllSubprocessesCompleted);
            ConditionsAsyncFormats.Add(ConditionsAsyncBasicPlugin.CheckParameter, FormatCheckParameter);
            ConditionsAsyncFormats.Add(ConditionsAsyncBasicPlugin.CheckApproversExist, FormatCheckApproversExist);
        }
    }
}
