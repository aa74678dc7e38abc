using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Plugins.BasicsPlugin.ActorProviders;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Plugins.ApproversProvider;
using RenvoVio.Workflow.Plugins.BasicsPlugin;
using static System.String;

namespace RenvoVio.Workflow.Plugins
{
    /// <summary>
    /// The basic set of Actions, Conditions, and Rules.
    /// The BasicPlugin class derives from the WorkflowPluginWithRuleProvider and extends the base class with its own members.
    /// </summary>
    public partial class BasicPlugin : RenvoVio.Workflow.Plugins.CustomWorkflowProviders.WorkflowPluginWithRuleProvider<ActionsBasicPlugin, ActionsAsyncBasicPlugin, ConditionsBasicPlugin, ConditionsAsyncBasicPlugin, RulesBasicPlugin, RulesAsyncBasicPlugin>
    {
        private List<string> _schemes = new List<string>();
        public readonly IActorProvider PredefinedActorProvider = new PredefinedActorProvider();
        public override string Name { get; protected set; } = "BasicPlugin";
        /// <summary>
        /// Headers added to every HTTP request.
        /// </summary>
        public Dictionary<string, string> RequestHeaders = new Dictionary<string, string>();

        #region Constructor

        /// <summary>
        /// Constructs an instance of the BasicPlugin class.
        ///
        /// Note: Each of those methods are registering Actions, Conditions, Rules, and additional methods.
        /// </summary>
        public BasicPlugin()
        {
            InitialSettings();
            InitialActions();
            InitialActionsAsync();
            InitialConditions();
            InitialConditionsAsync();
            InitialFormatsActions();
            InitialFormatsActionsAsync();
            InitialFormatsConditions();
            InitialFormatsConditionsAsync();
            InitialActionsDescriptions();
            InitialActionsAsyncDescriptions();
            InitialActionsAsyncTemplates();
            InitialConditionsDescriptions();
            InitialConditionsAsyncDescriptions();
            InitialRulesCheck();
            InitialRulesCheckAsync();
            InitialRulesGetIdentities();
            InitialRulesGetIdentitiesAsync();
            InitialExclude();
        }

        #endregion

        #region Actions and Actions with...

        /// <summary>
        /// Represents the HTTP Request Async Action.
        ///
        ///      Parameters and their types:
        ///     url/string
        ///     post/bool
        ///     storeresponse/bool
        ///     parametername/string
        ///     purpose/string
        ///     contenttype/string
        ///     parameters/string
        ///     addprocessinstanceparameters/bool
        ///     username/string
        ///     password/string
        ///     headers/string
        /// </summary>
        /// <param name="processInstance">The specific instance of a process creates the workflow template.</param>
        /// <param name="runtime">The workflow runtime, which is responsible for workflow execution and business logic organization.</param>
        /// <param name="parameters">A collection of pairs as key and value.</param>
        /// <param name="token">Propagates notification that operations should be canceled.</param>
        public virtual async Task ActionHttpRequestAsync(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            // The url parameter is required; every other request setting below has a default.
            var url = GetParameter<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Url);
            // bool.Parse accepts only "true" or "false" in any letter case, so any other text for
            // post, storeresponse or the other flags throws FormatException instead of falling
            // back to false.
            var isPost = bool.Parse(GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Post, false.ToLowerCaseString(), false));
            var storeResponse = bool.Parse(GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.StoreResponse, false.ToLowerCaseString(), false));
            var username = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Username, string.Empty);
            var password = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Password, string.Empty);
            var headers = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Headers, string.Empty);

            // A new handler and client are built for each call and disposed at the end, so
            // credentials and headers never carry over between runs.
            using (var clientHandler = new HttpClientHandler())
            {
                // Credentials are attached when either value is given, so a username with an empty
                // password still sends a NetworkCredential.
                if (!IsNullOrEmpty(username) || !IsNullOrEmpty(password))
                {
                    clientHandler.Credentials = new NetworkCredential(username, password);
                }

                using (var client = new HttpClient(clientHandler))
                {
                    // Plugin-wide headers are added first and per-action headers second.
                    // DefaultRequestHeaders.Add appends to a header that already exists, so a name
                    // given in both places is sent with both values. Content headers such as
                    // Content-Type are rejected here by HttpClient and throw.
                    if (RequestHeaders != null)
                    {
                        foreach (var item in RequestHeaders)
                        {
                            client.DefaultRequestHeaders.Add(item.Key, item.Value);
                        }
                    }

                    // Headers use the form "Name=Value;Name2=Value2"; an empty string gives no
                    // headers.
                    var headersDictionary = ParseDelimitedDictionary(headers, ";", "=");
                    foreach (var item in headersDictionary)
                    {
                        client.DefaultRequestHeaders.Add(item.Key, item.Value);
                    }

                    if (isPost)
                    {
                        var postData = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Parameters, string.Empty);

                        // contenttype is required only for POST; GET never reads it.
                        var t = HelperEnum.GetValue<ContentTypeHeaderHTTP>(GetParameter<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.ContentType));

                        // Unlike the other flags, addprocessinstanceparameters defaults to true,
                        // so a POST carries processId and scheme unless it is turned off.
                        var addParameters = bool.Parse(GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.AddProcessInstanceParameters, true.ToLowerCaseString(), false));

                        HttpContent content;
                        if (t == ContentTypeHeaderHTTP.Urlencoded)
                        {
                            // Form bodies use the same "key=value;key=value" syntax as headers.
                            var parsedPostData = ParseDelimitedDictionary(postData, ";", "=");
                            if (addParameters)
                            {
                                // If the body text already has a processId or scheme key,
                                // Dictionary.Add throws ArgumentException. The JSON branch
                                // overwrites those keys instead.
                                parsedPostData.Add("processId", processInstance.ProcessId.ToString());
                                parsedPostData.Add("scheme", processInstance.SchemeCode);
                            }
                            content = new FormUrlEncodedContent(parsedPostData);
                        }
                        else
                        {
                            if (addParameters)
                            {
                                // The body must be a JSON object when addParameters is true. An
                                // empty body is treated as an empty JSON object.
                                dynamic result = JObject.Parse(IsNullOrWhiteSpace(postData) ? "{}" : postData);
                                result.processId = processInstance.ProcessId.ToString();
                                result.scheme = processInstance.SchemeCode;
                                postData = JsonConvert.SerializeObject(result);
                            }
                            // The media type comes from the description of the content type value,
                            // and the body is always sent as UTF-8.
                            content = new StringContent(postData, Encoding.UTF8, HelperEnum.Description(t));
                        }

                        // The status code is not checked, so an error reply's body is stored the
                        // same way as a success.
                        using (var res = await client.PostAsync(url, content, token).ConfigureAwait(false))
                        {
                            if (storeResponse)
                            {
                                await StoreResponse(res, processInstance, parameters).ConfigureAwait(false);
                            }
                        }
                    }
                    else
                    {
                        using (var res = await client.GetAsync(url, token).ConfigureAwait(false))
                        {
                            if (storeResponse)
                            {
                                await StoreResponse(res, processInstance, parameters).ConfigureAwait(false);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Represents the Fill Approvers Users Async Action.
        ///       Parameters and their types:
        ///     requiredapprovalsnumber/int
        ///     getusersfrom/list
        ///     users/string
        ///     separator/string
        ///     stagename/string
        /// </summary>
        /// <param name="processInstance">The specific instance of a process creates the workflow template.</param>
        /// <param name="runtime">The workflow runtime, which is responsible for workflow execution and business logic organization.</param>
        /// <param name="parameters">A collection of pairs as key and value.</param>
        /// <param name="token">Propagates notification that operations should be canceled.</param>
        public virtual async Task ActionFillApproversUsersAsync(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            // The name of the activity that last filled the approver list tells a fill run apart
            // from an approval run.
            var activityWithApprovers = await processInstance.GetParameterAsync<string>(HelperEnum.GetName(ParametersBasicPlugin.ActivityWithApprovers)).ConfigureAwait(false);

            // The first run in an activity builds the list and records the activity name. A later
            // run in the same activity records the current identity's approval. Reaching a
            // different activity, or clearing the marker, rebuilds the list.
            if (IsNullOrEmpty(activityWithApprovers) || activityWithApprovers != processInstance.ExecutedActivity.Name)
            {
                // requiredapprovalsnumber defaults to "0". Text that is not an integer throws
                // FormatException.
                int requiredApprovalsNumber = int.Parse(GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.RequiredApprovalsNumber, "0"));
                var usersFrom = HelperEnum.GetValue<GetUsersFrom>(GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.GetUsersFrom, HelperEnum.Name(GetUsersFrom.FromParameters)));


                List<string> users;
                if (usersFrom == GetUsersFrom.FromParameters)
                {
                    // The separator and users parameters are required only when users are taken
                    // from the parameters.
                    var separator = GetParameter<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Separator);
                    users = HelperParser.SplitWithTrim(GetParameter<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Users), separator);
                }
                else
                {
                    // The stage name defaults to an empty string, which is passed on to
                    // ApproversInStageAsync unchanged.
                    var stageName = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.StageName, "");
                    var list = await ApproversInStageAsync(stageName, processInstance).ConfigureAwait(false);
                    users = list.ToList();
                }

                // When GetApproverIdentityId is set, each user is mapped through it one at a time,
                // blocking on each result. Otherwise the listed values are stored as identity ids
                // as they are.
                List<string> approversIdList = GetApproverIdentityId != null ?
                    users.Select(user => { return GetApproverIdentityId(processInstance, runtime, user).Result; }).ToList()
                    : users;

                // The list is written before the activity marker. If the marker were written first
                // and the list write failed, the next run would treat the activity as filled and
                // read a list that was never stored.
                await processInstance.SetParameterAsync(HelperEnum.Name(ParametersBasicPlugin.Approvers), new Approvers(approversIdList, requiredApprovalsNumber), ParameterPurpose.Persistence).ConfigureAwait(false);
                await processInstance.SetParameterAsync(HelperEnum.Name(ParametersBasicPlugin.ActivityWithApprovers), processInstance.ExecutedActivity.Name, ParameterPurpose.Persistence).ConfigureAwait(false);
            }
            else
            {
                // An impersonated identity takes precedence over the acting identity when
                // recording an approval.
                var identityId = processInstance.ImpersonatedIdentityId ?? processInstance.IdentityId;
                if (IsNullOrEmpty(identityId))
                {
                    throw new ArgumentException($"{nameof(processInstance.ImpersonatedIdentityId)} or {nameof(processInstance.IdentityId)} must be set.");
                }

                var approvers = await processInstance.GetParameterAsync<Approvers>(HelperEnum.Name(ParametersBasicPlugin.Approvers)).ConfigureAwait(false);
                approvers.Approve(identityId);
                await processInstance.SetParameterAsync(HelperEnum.Name(ParametersBasicPlugin.Approvers), approvers, ParameterPurpose.Persistence).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Represents the Fill Approvers Roles Async Action.
        ///       Parameters and their types:
        ///     roles/list
        ///     requiredapprovalsnumber/int
        ///     separator/string
        /// </summary>
        /// <param name="processInstance">The specific instance of a process creates the workflow template.</param>
        /// <param name="runtime">The workflow runtime, which is responsible for workflow execution and business logic organization.</param>
        /// <param name="parameters">A collection of pairs as key and value.</param>
        /// <param name="token">Propagates notification that operations should be canceled.</param>
        public virtual async Task ActionFillApproversRolesAsync(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            // The delegate is checked before anything else, so a missing UsersInRoleAsync fails
            // approval runs as well as fill runs.
            if (UsersInRoleAsync == null) throw new Exception($"FillApproversRoles: Set UsersInRole property in BasicPlugin class for using roles-based Approval!");

            var activityWithApprovers = await processInstance.GetParameterAsync<string>(HelperEnum.GetName(ParametersBasicPlugin.ActivityWithApprovers)).ConfigureAwait(false);
            if (IsNullOrEmpty(activityWithApprovers) || activityWithApprovers != processInstance.ExecutedActivity.Name)
            {
                var separator = GetParameter<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Separator);
                var roles = HelperParser.SplitWithTrim(GetParameter<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Roles), separator);
                int requiredApprovalsNumber = int.Parse(GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.RequiredApprovalsNumber, "0"));
                var users = new List<string>();
                foreach (var role in roles)
                {
                    var listTemp = await UsersInRoleAsync(role, processInstance).ConfigureAwait(false);
                    // Roles that return null or no users are skipped. A user who belongs to
                    // several roles is added once for each role.
                    if (listTemp != null && listTemp.Count() > 0)
                    {
                        users.AddRange(listTemp);
                    }
                }

                // The list is written before the marker here too, for the same reason as in the
                // users-based fill.
                await processInstance.SetParameterAsync(HelperEnum.GetName(ParametersBasicPlugin.Approvers), new Approvers(users, requiredApprovalsNumber), ParameterPurpose.Persistence).ConfigureAwait(false);
                await processInstance.SetParameterAsync(HelperEnum.GetName(ParametersBasicPlugin.ActivityWithApprovers), processInstance.ExecutedActivity.Name, ParameterPurpose.Persistence).ConfigureAwait(false);
            }
            else
            {
                var identityId = processInstance.ImpersonatedIdentityId ?? processInstance.IdentityId;
                if (IsNullOrEmpty(identityId))
                {
                    throw new ArgumentException($"{nameof(processInstance.ImpersonatedIdentityId)} or {nameof(processInstance.IdentityId)} must be set.");
                }

                var approvers = await processInstance.GetParameterAsync<Approvers>(HelperEnum.GetName(ParametersBasicPlugin.Approvers)).ConfigureAwait(false);
                approvers.Approve(identityId);
                await processInstance.SetParameterAsync(HelperEnum.GetName(ParametersBasicPlugin.Approvers), approvers, ParameterPurpose.Persistence).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Represents the Remove Parameter Async Action.
        ///       Parameters and their types:
        ///     parametername/string
        ///     forrootprocess/bool
        /// </summary>
        /// <param name="processInstance">The specific instance of a process creates the workflow template.</param>
        /// <param name="runtime">The workflow runtime, which is responsible for workflow execution and business logic organization.</param>
        /// <param name="parameters">A collection of pairs as key and value.</param>
        /// <param name="token">Propagates notification that operations should be canceled.</param>
        public virtual async Task ActionRemoveParameterAsync(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            // parametername defaults to an empty string, which is passed on for removal as it is.
            var parameterName = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.ParameterName, string.Empty);
            var forRootProcessParameter = bool.Parse(GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.ForRootProcess, false.ToLowerCaseString(), false));

            // forrootprocess removes the stored value from the root process. Otherwise the value
            // is removed from this instance only.
            if (forRootProcessParameter)
            {
                await processInstance.RemoveRootPersistenceParameterAsync(parameterName).ConfigureAwait(false);
            }
            else
            {
                processInstance.RemoveParameter(parameterName);
            }
        }

        /// <summary>
        /// Represents the Delete Subprocesses Async Action.
        /// </summary>
        /// <param name="processInstance">The specific instance of a process creates the workflow template.</param>
        /// <param name="runtime">The workflow runtime, which is responsible for workflow execution and business logic organization.</param>
        /// <param name="parameters">A collection of pairs as key and value.</param>
        /// <param name="token">Propagates notification that operations should be canceled.</param>
        public virtual async Task ActionDeleteSubprocessesAsync(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            await runtime.DeleteAllSubprocessesAsync(processInstance).ConfigureAwait(false);
        }

        /// <summary>
        /// Represents the ClearApprovers Action Async.
        /// </summary>
        /// <param name="processInstance">The specific instance of a process creates the workflow template.</param>
        /// <param name="runtime">The workflow runtime, which is responsible for workflow execution and business logic organization.</param>
        /// <param name="parameters">A collection of pairs as key and value.</param>
        /// <param name="token">Propagates notification that operations should be canceled.</param>
        public virtual async Task ActionClearApproversAsync(ProcessInstance processInstance, WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            // Clearing resets the stored list instead of deleting it, and it leaves a missing list
            // missing.
            var parameterName = HelperEnum.GetName(ParametersBasicPlugin.Approvers);
            if (processInstance.IsParameterExisting(parameterName))
            {
                var approvers = processInstance.GetParameter<Approvers>(parameterName);

                // A parameter that exists but reads as null is treated as absent and throws.
                if (approvers == null) throw new InvalidOperationException($"The parameter '{parameterName}' was not found.");

                approvers.Reset();

                await processInstance.SetParameterAsync(parameterName, approvers, ParameterPurpose.Persistence).ConfigureAwait(false);
            }

            // Setting the marker to null makes the next fill run rebuild the approver list.
            parameterName = HelperEnum.GetName(ParametersBasicPlugin.ActivityWithApprovers);
            if (processInstance.IsParameterExisting(parameterName))
                await processInstance.SetParameterAsync<string>(parameterName, null, ParameterPurpose.Persistence).ConfigureAwait(false);
        }
        protected virtual async Task StoreResponse(HttpResponseMessage res, ProcessInstance processInstance, Dictionary<string, string> parameters)
        {
            // Disposing the content here is safe because the caller disposes the response only
            // after this returns.
            using (var content = res.Content)
            {
                var data = await content.ReadAsStringAsync().ConfigureAwait(false);
                await StoreResponse(data, processInstance, parameters).ConfigureAwait(false);
            }
        }
        protected virtual async Task StoreResponse(string data, ProcessInstance processInstance, Dictionary<string, string> parameters)
        {
            // When parametername is not given, the reply is stored under the HTTP request action's
            // name followed by "_Result".
            var parameterName = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.ParameterName, HelperEnum.Name(ActionsAsyncBasicPlugin.HTTPRequest) + "_Result");
            // The purpose defaults to Temporary, so by default the reply is not persisted.
            var purpose = HelperEnum.GetValue<ParameterPurpose>(GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.ParameterPurpose, HelperEnum.Name(ParameterPurpose.Temporary)));

            object result = null;
            // An existing parameter keeps its own purpose and stored type, and any
            // parameterpurpose given on the action is ignored. The reply is deserialized into the
            // stored type. A parameter of unknown type, or a new one, gets the reply parsed as
            // dynamic JSON.
            if (processInstance.IsParameterExisting(parameterName))
            {
                var value = await processInstance.GetParameterAsync(parameterName).ConfigureAwait(false);
                purpose = value.Purpose;
                result = value.Type != typeof(UnknownParameterType) ? ParametersSerializer.Deserialize(data, value.Type) : DynamicParameter.ParseJson(data);
            }
            else
            {
                result = DynamicParameter.ParseJson(data);
            }

            await processInstance.SetParameterAsync(parameterName, result, purpose).ConfigureAwait(false);
        }

        /// <summary>
        /// This parses "k1=v1;k2=v2" into a dictionary. Elements are trimmed by SplitWithTrim, and
        /// keys and values are trimmed again after splitting.
        /// </summary>
        private Dictionary<string, string> ParseDelimitedDictionary(string text, string outerDelimiter, string innerDelimiter)
        {
            var elements = HelperParser.SplitWithTrim(text, outerDelimiter);

            Dictionary<string, string> result = new Dictionary<string, string>();

            foreach (var element in elements)
            {
                var innerDivider = element.IndexOf(innerDelimiter, StringComparison.Ordinal);
                if (innerDivider < 0)
                {
                    // An element without the inner delimiter maps to itself, so "a=1;flag" gives
                    // a→"1" and flag→"flag".
                    result.Add(element, element);
                    continue;
                }

                // Only the first inner delimiter splits the element, so "k=a=b" gives k→"a=b". A
                // repeated key makes Dictionary.Add throw ArgumentException.
                var key = element.Substring(0, innerDivider).Trim();
                var value = element.Substring(innerDivider + innerDelimiter.Length).Trim();

                result.Add(key, value);
            }

            return result;
        }

        #endregion

        public override void OnPluginAdd(WorkflowRuntime runtime, List<string> schemes = null)
        {
            // A null schemes argument keeps the current list, which starts out empty.
            if (schemes != null)
            {
                _schemes = schemes;
            }

            _runtime = runtime;
            // The handler is subscribed each time the plugin is added, so adding it to the same
            // runtime twice subscribes it twice.
            runtime.OnProcessStatusChangedAsync += OnProcessStatusChangedAsync;
        }
    }
}
