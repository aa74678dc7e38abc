/*
 * Registers a set of built-in workflow actions, conditions, parameter formats and two identity
 * rules, and implements each of them. The constructor fills the base class tables that map each
 * enum value to a handler, a description and a parameter-format method. The runtime then calls a
 * handler with the process instance and a string dictionary of parameters. The approval handlers
 * share state through two persisted process parameters. FillApproversUsers or FillApproversRoles
 * stores an Approvers object plus the name of the activity that filled it, later runs in that
 * activity record approvals, and IsApproveComplete and the Approver rule read it back.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Plugins.BasicsPlugin;
using RenvoVio.Workflow.Core.Plugins.CustomWorkflowProviders;
using RenvoVio.Workflow.Core.Runtime;
using System.Net;
using System.Text;
using RenvoVio.Workflow.Core.Helpers;

namespace RenvoVio.Workflow.Core.Plugins
{
    /// <summary>
    /// The base WorkflowPlugin drives this plugin through four enum types: one each for synchronous
    /// actions, asynchronous actions, synchronous conditions and asynchronous conditions. It also
    /// implements IWorkflowRuleProvider, so the same instance answers the Approver and CheckRole
    /// rules. Those rule answers read the process parameters written by the approval actions below,
    /// so renaming a parameter on one side breaks the other.
    /// </summary>
    public class BasicPlugin :
        WorkflowPlugin<ActionsBasicPlugin, ActionsAsyncBasicPlugin, ConditionsBasicPlugin,
            ConditionsAsyncBasicPlugin>,
        IWorkflowRuleProvider
    {
        /// <summary>
        /// Copied onto the default headers of every HttpClient built by ActionHTTPRequestAsync and
        /// ConditionCheckHTTPRequestAsync, so they apply to both GET and POST. The field is public
        /// and may be replaced or set to null; null skips the copy loop. DefaultRequestHeaders.Add
        /// rejects content headers such as Content-Type, so the POST content type is chosen through
        /// the ContentType parameter instead.
        /// </summary>
        public Dictionary<string, string> RequestHeaders = new Dictionary<string, string>();

        public override string Name { get; protected set; } = "BasicPlugin";

        /// <summary>
        /// Host-supplied lookup from a role name and a process instance to user ids. While it is
        /// null, GetRules leaves out CheckRole, and calling the role-based handlers directly
        /// throws. A null or empty result for one role is skipped by the loops that call it, so a
        /// role with no members adds nobody.
        /// </summary>
        public UsersInRoleAsyncDelegate UsersInRoleAsync;
        /// <summary>
        /// Host-supplied lookup from a stage name to that stage's approvers.
        /// ActionFillApproversUsersAsync uses it when GetUsersFrom is not FromParameters.
        /// FormatFillApproversUsers checks it on every call, so assigning it after construction
        /// changes which fields the designer is offered.
        /// </summary>
        public ApproversInStageAsyncDelegate ApproversInStageAsync;
        /// <summary>
        /// Rule names returned by GetRules and matched by the switch statements in CheckAsync and
        /// GetIdentitiesAsync; a new rule must be added in all three places.
        /// </summary>
        public const string Rule_Approver = "Approver";
        public const string Rule_CheckRole = "CheckRole";

        /// <summary>
        /// Order matters. Default settings are written first, so the settings constructor, which
        /// chains here, overwrites them afterwards. Handlers are registered before their formats
        /// and descriptions, and Validate is called only once every table is filled. Every step is
        /// virtual, so a subclass can add or replace entries. Its overrides run before the subclass
        /// constructor body, though, and cannot rely on anything that body assigns.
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
            InitialConditionsDescriptions();
            InitialConditionsAsyncDescriptions();
            InitialExclude();
            this.Validate();
        }

        protected virtual void InitialExclude()
        {
            // The exclude rules hide role-based approval and role-based filling while
            // UsersInRoleAsync is unset. These delegates are fields
            // and can be assigned after construction, so the rules are lambdas that are
            // re-evaluated each time, not values fixed at startup.
            ConditionsAsyncExcludeRule.Add(ConditionsAsyncBasicPlugin.IsApprovedByRoles,
                new ExcludeRule(() => UsersInRoleAsync == null));

            ActionsAsyncExcludeRule.Add(ActionsAsyncBasicPlugin.FillApproversRoles,
                new ExcludeRule(() => UsersInRoleAsync == null));
        }

        /// <summary>
        /// Both defaults are stored as text: the port as "25" and SSL as the lower-case "true".
        /// ActionSendEmailAsync parses them with int.Parse and bool.Parse, and the
        /// Setting_MailserverPort and Setting_MailserverSsl properties read them back, so a
        /// replacement value must keep that textual form.
        /// </summary>
        protected virtual void InitialSettings()
        {
            SetSettingDefaultValue(ParametersBasicPlugin.MailServerPort, 25.ToString());
            SetSettingDefaultValue(ParametersBasicPlugin.MailServerSsl, true.ToLowerCaseString());
        }

        /// <summary>
        /// Only the two synchronous actions are registered here. Each hands an activity or state
        /// name to the process instance, and the SetAfter parameter decides which of the instance's
        /// two setters is called.
        /// </summary>
        protected virtual void InitialActions()
        {
            Actions.Add(ActionsBasicPlugin.SetActivity, ActionAsyncSetActivity);
            Actions.Add(ActionsBasicPlugin.SetState, ActionAsyncSetState);
        }

        /// <summary>
        /// Registers the seven asynchronous actions. RemoveParameter is bound to
        /// ActionParameterAsync, whose name does not follow the enum value, so look there when
        /// changing parameter removal.
        /// </summary>
        protected virtual void InitialActionsAsync()
        {
            ActionsAsync.Add(ActionsAsyncBasicPlugin.SetParameter, ActionSetParameterAsync);
            ActionsAsync.Add(ActionsAsyncBasicPlugin.SendEmail, ActionSendEmailAsync);
            ActionsAsync.Add(ActionsAsyncBasicPlugin.CreateProcess, ActionCreateProcessAsync);
            ActionsAsync.Add(ActionsAsyncBasicPlugin.HTTPRequest, ActionHTTPRequestAsync);
            ActionsAsync.Add(ActionsAsyncBasicPlugin.FillApproversUsers, ActionFillApproversUsersAsync);
            ActionsAsync.Add(ActionsAsyncBasicPlugin.FillApproversRoles, ActionFillApproversRolesAsync);
            ActionsAsync.Add(ActionsAsyncBasicPlugin.RemoveParameter, ActionParameterAsync);
        }

        /// <summary>
        /// Reads the target activity name and the SetAfter choice. Only SetAfter.AfterAction
        /// selects SetActivityAfterActionExecution. Every other value falls to
        /// SetActivityAfterActivityExecution, so a new SetAfter member without its own branch
        /// behaves like the else case.
        /// </summary>
        protected virtual void ActionAsyncSetActivity(ProcessInstance processInstance, WorkflowRuntime runtime,
            Dictionary<string, string> parameters)
        {
            var activityName = GetParameter<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.ActivityName);
            var setAfter = GetParameter<ParametersBasicPlugin>(parameters,
                ParametersBasicPlugin.SetAfter).GetValue<SetAfter>(true);
            if(setAfter == SetAfter.AfterAction)
                processInstance.SetActivityAfterActionExecution(activityName);
            else
                processInstance.SetActivityAfterActivityExecution(activityName);
        }

        /// <summary>
        /// Same pattern as ActionAsyncSetActivity but for a state name: AfterAction uses
        /// SetStateAfterActionExecution, and every other SetAfter value uses
        /// SetStateAfterActivityExecution.
        /// </summary>
        protected virtual void ActionAsyncSetState(ProcessInstance processInstance, WorkflowRuntime runtime,
            Dictionary<string, string> parameters)
        {
            var stateName = GetParameter<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.StateName);
            var setAfter = GetParameter<ParametersBasicPlugin>(parameters,
                ParametersBasicPlugin.SetAfter).GetValue<SetAfter>(true);
            if(setAfter == SetAfter.AfterAction)
                processInstance.SetStateAfterActionExecution(stateName);
            else
                processInstance.SetStateAfterActivityExecution(stateName);
        }

        /// <summary>
        /// Name and Value default to the empty string when absent, and the value handed on is
        /// always the raw string from the parameters. ForRootProcess defaults to "false".
        /// bool.Parse accepts "true" or "false" in any letter case and throws FormatException on
        /// anything else, such as "1" or "yes". A root write goes through
        /// SetRootPersistenceParameterAsync; otherwise the current instance gets a Persistence
        /// parameter.
        /// </summary>
        public virtual async Task ActionSetParameterAsync(
            ProcessInstance processInstance,
            WorkflowRuntime runtime,
            Dictionary<string, string> parameters,
            CancellationToken token)
        {
            var parameterName = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.ParameterName, string.Empty);
            var setValue = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Value, string.Empty);
            var forRootProcess = bool.Parse(GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.ForRootProcess, false.ToLowerCaseString(), false));

            if (forRootProcess)
                await processInstance.SetRootPersistenceParameterAsync(parameterName, setValue).ConfigureAwait(false);
            else
                await processInstance.SetParameterAsync(parameterName, setValue, ParameterPurpose.Persistence).ConfigureAwait(false);
        }

        /// <summary>
        /// The server fields are read through GetParameterOrFromSettingsOrDefault, while To,
        /// Subject, Body and IsHTML use GetParameterOrDefault. The port text goes straight into
        /// int.Parse with the empty string as its fallback. If the lookup yields nothing, the
        /// action therefore fails with FormatException before any mail object is built;
        /// InitialSettings supplies "25" as the default.
        /// </summary>
        public virtual async Task ActionSendEmailAsync(
            ProcessInstance processInstance,
            WorkflowRuntime runtime,
            Dictionary<string, string> parameters,
            CancellationToken token)
        {
            var server = GetParameterOrFromSettingsOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.MailServer, string.Empty);
            var port = int.Parse(GetParameterOrFromSettingsOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.MailServerPort, string.Empty));
            var from = GetParameterOrFromSettingsOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.MailServerFrom, string.Empty);
            var login = GetParameterOrFromSettingsOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.MailServerLogin, string.Empty);
            var pass = GetParameterOrFromSettingsOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.MailServerPass, string.Empty);
            var enableSsl = bool.Parse(GetParameterOrFromSettingsOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.MailServerSsl, false.ToLowerCaseString(), false));

            var sendTo = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.To, string.Empty);
            var subject = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Subject, string.Empty);
            var body = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Body, string.Empty);
            var isHtml = bool.Parse(GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.IsHTML, false.ToLowerCaseString(), false));

            // MailMessage takes the recipient string as given, so To may list several addresses
            // separated by commas. An empty From or To makes the constructor throw before SMTP is
            // contacted. The message and the client are both disposed when their blocks end,
            // including when sending throws.
            using (var mail = new MailMessage(@from, sendTo, subject, body))
            {
                mail.IsBodyHtml = isHtml;
                using (var smtp = new SmtpClient(server, port))
                {
                    // Credentials are attached only when a login is given; without a login the
                    // client sends without setting them. When a login exists, an empty password is
                    // passed through as is.
                    if (!string.IsNullOrEmpty(login))
                    {
                        smtp.Credentials = new NetworkCredential(login, pass);
                    }
                    smtp.EnableSsl = enableSsl;
                    // Send is the blocking SmtpClient call, so the method finishes only after the
                    // server has taken the message or Send has thrown. Because the method is
                    // async, such an exception ends up in the returned task instead of escaping
                    // the call.
                    smtp.Send(mail);
                }
            }
        }

        /// <summary>
        /// Creates a new instance of the named scheme under a freshly generated id. The id is
        /// neither returned nor stored on the current process, so nothing here links the two
        /// instances.
        /// </summary>
        public virtual async Task ActionCreateProcessAsync(
            ProcessInstance processInstance,
            WorkflowRuntime runtime,
            Dictionary<string, string> parameters,
            CancellationToken token)
        {
            var schemeCode = GetParameter<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Scheme);
            var processId = Guid.NewGuid();

            await runtime.CreateInstanceAsync(new CreateInstanceParams(schemeCode, processId), token).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Sends a GET or a POST to Url, depending on the Post flag, which defaults to false. Only
        /// the POST branch builds a body, from Parameters, ContentType and
        /// AddProcessInstanceParameters; a GET carries only the URL and RequestHeaders. When
        /// StoreResponse is true the body is written to a process parameter through StoreResponce;
        /// otherwise the response is disposed unread. The status code plays no part in either case.
        /// </summary>
        public virtual async Task ActionHTTPRequestAsync(
            ProcessInstance processInstance,
            WorkflowRuntime runtime,
            Dictionary<string, string> parameters,
            CancellationToken token)
        {
            var url = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Url);
            var post = bool.Parse(GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Post, false.ToLowerCaseString(), false));
            var storeResponse = bool.Parse(GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.StoreResponse, false.ToLowerCaseString(), false));

            using (var client = new HttpClient())
            {
                if (RequestHeaders != null)
                {
                    foreach (var header in RequestHeaders)
                    {
                        client.DefaultRequestHeaders.Add(header.Key, header.Value);
                    }
                }

                if (post)
                {
                    var parametersString = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Parameters);
                    var contentType = GetParameter<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.ContentType)
                            .GetValue<ContentTypeHeaderHTTP>(true);
                    // Defaults to "true", so unless an action turns it off, every POST carries the
                    // instance's processId and scheme code in its body.
                    var addProcessInstanceParameters =
                        bool.Parse(GetParameterOrDefault<ParametersBasicPlugin>(parameters,
                            ParametersBasicPlugin.AddProcessInstanceParameters,
                            true.ToLowerCaseString(), false));

                    HttpContent content;

                    // Urlencoded is the only content type sent as a form; every other
                    // ContentTypeHeaderHTTP value sends Parameters as a text body.
                    if (contentType == ContentTypeHeaderHTTP.Urlencoded)
                    {
                        // Parameters goes through Parse2xNList with ";" and "=" as its two
                        // separators and becomes a form dictionary. ToDictionary throws
                        // ArgumentException if a key repeats. The Add calls below throw if
                        // Parameters already holds a processId or scheme key, so those names are
                        // reserved in this branch while the flag is on.
                        var dict = parametersString.Parse2xNList(";", "=").ToDictionary(x => x.Item1, x => x.Item2);
                        if (addProcessInstanceParameters)
                        {
                            dict.Add("processId", processInstance.ProcessId.ToString());
                            dict.Add("scheme", processInstance.SchemeCode);
                        }

                        content = new FormUrlEncodedContent(dict);
                    }
                    else
                    {
                        if (addProcessInstanceParameters)
                        {
                            // The body must be a JSON object; an empty body is treated as an
                            // empty object. Existing processId or scheme properties are
                            // overwritten, not duplicated.
                            dynamic jsonString = JObject.Parse(string.IsNullOrWhiteSpace(parametersString) ? "{}" : parametersString);
                            jsonString.processId = processInstance.ProcessId.ToString();
                            jsonString.scheme = processInstance.SchemeCode;
                            parametersString = JsonConvert.SerializeObject(jsonString);
                        }


                        // The media type is the Description of the chosen ContentTypeHeaderHTTP
                        // value, with UTF-8 encoding. With AddProcessInstanceParameters off, the
                        // Parameters text is sent unchanged and unvalidated.
                        content = new StringContent(parametersString, Encoding.UTF8, contentType.Description());
                    }

                    // The POST honours the cancellation token. The response is disposed only after
                    // the optional store, so StoreResponce reads the body inside this block by
                    // awaiting ReadAsStringAsync.
                    using (var res = await client.PostAsync(url, content, token).ConfigureAwait(false))
                    {
                        if (storeResponse)
                        {
                            await StoreResponce(res, processInstance, parameters).ConfigureAwait(false);
                        }
                    }
                }
                else
                {
                    using (var res = await client.GetAsync(url).ConfigureAwait(false))
                    {
                        if (storeResponse)
                        {
                            await StoreResponce(res, processInstance, parameters).ConfigureAwait(false);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Runs in two modes, keyed by the persisted ActivityWithApprovers parameter. If that
        /// parameter is empty or names another activity, the approver list is rebuilt and the
        /// marker is set to the executing activity. Otherwise the current ImpersonatedIdentityId is
        /// recorded as approving. For example, the first run in activity Review stores [A, B] and
        /// the marker Review. A second run in Review by A calls Approve(A), and a later run in
        /// activity Final starts a fresh list.
        /// </summary>
        public virtual async Task ActionFillApproversUsersAsync(
            ProcessInstance processInstance,
            WorkflowRuntime runtime,
            Dictionary<string, string> parameters,
            CancellationToken token)
        {
            var activityWithApprovers = await processInstance
                .GetParameterAsync<string>(ParametersBasicPlugin.ActivityWithApprovers.GetName())
                .ConfigureAwait(false);

            if (string.IsNullOrEmpty(activityWithApprovers) ||
                activityWithApprovers != processInstance.ExecutedActivity.Name)
            {
                // GetUsersFrom defaults to FromParameters. Any other value takes the delegate
                // branch, which needs ApproversInStageAsync assigned, since invoking a null
                // delegate throws NullReferenceException.
                var getFrom = GetParameterOrDefault<ParametersBasicPlugin>(parameters,
                    ParametersBasicPlugin.GetUsersFrom, HelperEnum.Name(GetUsersFrom.FromParameters))
                    .GetValue<GetUsersFrom>(true);

                List<string> userList;
                if (getFrom == GetUsersFrom.FromParameters)
                {
                    // In this mode the Users text is split on Separator by SplitWithTrim; the
                    // format offers "," as the separator default.
                    var separator = GetParameter<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Separator);
                    userList = GetParameter<ParametersBasicPlugin>(parameters,
                            ParametersBasicPlugin.Users)
                        .SplitWithTrim(separator);
                }
                else
                {
                    // StageName defaults to the empty string and is passed to the delegate
                    // unchanged. The delegate's result is copied with ToList, so a null result
                    // throws ArgumentNullException here instead of storing an empty list.
                    var stageName = GetParameterOrDefault<ParametersBasicPlugin>(parameters,
                        ParametersBasicPlugin.StageName, "");

                    var users = await ApproversInStageAsync(stageName, processInstance).ConfigureAwait(false);
                    userList = users.ToList();
                }

                // The list is saved before the marker, both with ParameterPurpose.Persistence, so
                // the next run in the same activity reads the marker back and records an approval
                // instead of rebuilding.
                await processInstance.SetParameterAsync(ParametersBasicPlugin.Approvers.Name(),
                    new ApproversProvider.Approvers(userList), ParameterPurpose.Persistence).ConfigureAwait(false);

                await processInstance.SetParameterAsync(ParametersBasicPlugin.ActivityWithApprovers.Name(),
                    processInstance.ExecutedActivity.Name, ParameterPurpose.Persistence).ConfigureAwait(false);
            }
            else
            {
                // Relies on the Approvers parameter written alongside the marker. After Approve,
                // the modified object is written back with SetParameterAsync, so the recorded
                // approval is persisted with it.
                var approvers = await processInstance
                    .GetParameterAsync<ApproversProvider.Approvers>(ParametersBasicPlugin.Approvers.Name())
                    .ConfigureAwait(false);
                approvers.Approve(processInstance.ImpersonatedIdentityId);
                await processInstance.SetParameterAsync(ParametersBasicPlugin.Approvers.Name(), approvers,
                    ParameterPurpose.Persistence).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Uses the same two-mode scheme and the same marker as ActionFillApproversUsersAsync, but
        /// builds the list from roles. It throws at once when UsersInRoleAsync is unset, before
        /// reading any parameter.
        /// </summary>
        public virtual async Task ActionFillApproversRolesAsync(
            ProcessInstance processInstance,
            WorkflowRuntime runtime,
            Dictionary<string, string> parameters,
            CancellationToken token)
        {
            if (UsersInRoleAsync == null)
            {
                throw new Exception(
                    "FillApproversRoles: Set UsersInRole property in BasicPlugin class for using roles-based Approval!");
            }

            var activityWithApprovers = await processInstance
                .GetParameterAsync<string>(ParametersBasicPlugin.ActivityWithApprovers.GetName())
                .ConfigureAwait(false);

            if (string.IsNullOrEmpty(activityWithApprovers) ||
                activityWithApprovers != processInstance.ExecutedActivity.Name)
            {
                var separator = GetParameter<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Separator);
                var roles = GetParameter<ParametersBasicPlugin>(parameters,
                        ParametersBasicPlugin.Roles)
                    .SplitWithTrim(separator);

                // Users of every role are appended in role order, and roles returning null or
                // nothing add no one. A user in two roles is added twice, and the list is passed
                // to Approvers as it stands. For example, roles "Managers,Auditors" returning [A,
                // B] and [B] give [A, B, B].
                var userList = new List<string>();
                foreach (var role in roles)
                {
                    var users = await UsersInRoleAsync(role, processInstance).ConfigureAwait(false);
                    if (users != null && users.Count() > 0)
                    {
                        userList.AddRange(users);
                    }
                }

                await processInstance.SetParameterAsync(ParametersBasicPlugin.Approvers.GetName(),
                    new ApproversProvider.Approvers(userList), ParameterPurpose.Persistence).ConfigureAwait(false);

                await processInstance.SetParameterAsync(ParametersBasicPlugin.ActivityWithApprovers.GetName(),
                    processInstance.ExecutedActivity.Name, ParameterPurpose.Persistence).ConfigureAwait(false);
            }
            else
            {
                var approvers = await processInstance
                    .GetParameterAsync<ApproversProvider.Approvers>(ParametersBasicPlugin.Approvers.GetName())
                    .ConfigureAwait(false);
                approvers.Approve(processInstance.ImpersonatedIdentityId);
                await processInstance.SetParameterAsync(ParametersBasicPlugin.Approvers.GetName(), approvers,
                    ParameterPurpose.Persistence).ConfigureAwait(false);
            }
        }


        /// <summary>
        /// Removes the named parameter, whose name defaults to the empty string. For the root
        /// process the removal is awaited through RemoveRootPersistenceParameterAsync; for the
        /// current instance RemoveParameter is called directly. ForRootProcess follows the same
        /// bool.Parse rule as in ActionSetParameterAsync.
        /// </summary>
        public virtual async Task ActionParameterAsync(ProcessInstance processInstance, WorkflowRuntime runtime,
            Dictionary<string, string> parameters, CancellationToken token)
        {
            var parameterName = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.ParameterName, string.Empty);

            var forRootProcess = bool.Parse(GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.ForRootProcess, false.ToLowerCaseString(), false));

            if (forRootProcess)
                await processInstance.RemoveRootPersistenceParameterAsync(parameterName).ConfigureAwait(false);
            else
                processInstance.RemoveParameter(parameterName);
        }

        /// <summary>
        /// Reads the whole response body as a string and hands it to the string overload; the
        /// content object is disposed once that overload has finished.
        /// </summary>
        protected virtual async Task StoreResponce(HttpResponseMessage res, ProcessInstance processInstance, Dictionary<string, string> parameters)
        {
            using (var content = res.Content)
            {
                var result = await content.ReadAsStringAsync().ConfigureAwait(false);
                await StoreResponce(result, processInstance, parameters).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Shared by the HTTP action and the HTTP condition, so both use these defaults. The target
        /// name defaults to the HTTPRequest action name followed by "_Result", and the purpose to
        /// Temporary. If a parameter with that name exists, its own purpose wins and the text is
        /// deserialized into its declared type; otherwise the text is parsed as dynamic JSON. For
        /// example, an existing Persistence parameter receiving "42" stays Persistence even though
        /// Temporary was requested.
        /// </summary>
        protected virtual async Task StoreResponce(string data, ProcessInstance processInstance, Dictionary<string, string> parameters)
        {
            var parameterName = GetParameterOrDefault<ParametersBasicPlugin>(parameters,ParametersBasicPlugin.ParameterName,ActionsAsyncBasicPlugin.HTTPRequest.Name() + "_Result");
            var purpose = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.ParameterPurpose, ParameterPurpose.Temporary.Name()).GetValue<ParameterPurpose>(true);
            object value = null;

            if (processInstance.IsParameterExisting(parameterName))
            {
                var parameter = await processInstance.GetParameterAsync(parameterName).ConfigureAwait(false);
                purpose = parameter.Purpose;
                value = ParametersSerializer.Deserialize(data, parameter.Type);
            }
            else
            {
                value = DynamicParameter.ParseJson(data);
            }

            await processInstance.SetParameterAsync(parameterName, value, purpose).ConfigureAwait(false);
        }

        /// <summary>
        /// Both runtime hooks are empty: adding or removing the plugin changes nothing in the
        /// runtime or in this object.
        /// </summary>
        public override void OnPluginAdd(WorkflowRuntime runtime, List<string> schemes = null) { }

        public override void OnPluginRemove(WorkflowRuntime runtime) { }

        /// <summary>
        /// Chains to the parameterless constructor, so defaults and all tables exist first, then
        /// copies each supplied setting over by key. A supplied MailServerPort, for instance,
        /// replaces the "25" default. Validate has already run before these settings are applied.
        /// Passing null throws when the loop starts.
        /// </summary>
        public BasicPlugin(Dictionary<string, string> pluginSettings) : this()
        {
            foreach (var value in pluginSettings)
            {
                PluginSettings[value.Key] = value.Value;
            }
        }

        public static ApproversProvider.Approvers GetApprovers(ProcessInstance processInstance, string name)
        {
            return processInstance.GetParameter<ApproversProvider.Approvers>(
                ParametersBasicPlugin.Approvers.GetName());
        }

        /// <summary>
        /// The string settings read through SettingValue with null as the fallback and write
        /// through SetSettingNewValue. They use the same ParametersBasicPlugin keys that
        /// ActionSendEmailAsync and FormatGetSendEmailFormat look up.
        /// </summary>
        public string Setting_Mailserver
        {
            get => SettingValue(ParametersBasicPlugin.MailServer, null);
            set => SetSettingNewValue(ParametersBasicPlugin.MailServer, value);
        }

        /// <summary>
        /// Unlike the string settings, the getter indexes PluginSettings directly and parses the
        /// result, so a non-numeric stored value throws FormatException on read. The setter stores
        /// the decimal text, which the int.Parse in ActionSendEmailAsync also accepts.
        /// </summary>
        public int Setting_MailserverPort
        {
            get => int.Parse(PluginSettings[ParametersBasicPlugin.MailServerPort.Name()]);
            set => SetSettingNewValue(ParametersBasicPlugin.MailServerPort, value.ToString());
        }

        public string Setting_MailserverFrom
        {
            get => SettingValue(ParametersBasicPlugin.MailServerFrom, null);
            set => SetSettingNewValue(ParametersBasicPlugin.MailServerFrom, value);
        }

        public string Setting_MailserverLogin
        {
            get => SettingValue(ParametersBasicPlugin.MailServerLogin, null);
            set => SetSettingNewValue(ParametersBasicPlugin.MailServerLogin, value);
        }

        public string Setting_MailserverPassword
        {
            get => SettingValue(ParametersBasicPlugin.MailServerPass, null);
            set => SetSettingNewValue(ParametersBasicPlugin.MailServerPass, value);
        }

        /// <summary>
        /// True only when the stored text equals "true" exactly, case included, so "True" reads as
        /// false here, although bool.Parse in ActionSendEmailAsync accepts it. The setter always
        /// writes lower case, so values set through this property agree in both places.
        /// </summary>
        public bool Setting_MailserverSsl
        {
            get => PluginSettings[ParametersBasicPlugin.MailServerSsl.Name()] == true.ToLowerCaseString();
            set => SetSettingNewValue(ParametersBasicPlugin.MailServerSsl, value.ToLowerCaseString());
        }

        /// <summary>
        /// Returns the same list for every scheme code. A disabled plugin offers no rules.
        /// Otherwise Approver is always listed, and CheckRole only while UsersInRoleAsync is
        /// assigned, so the host must set the delegate before rules are queried for role checks to
        /// appear.
        /// </summary>
        public virtual List<string> GetRules(string schemeCode)
        {
            var list = new List<string>();
            if (Disabled)
            {
                return list;
            }

            if (this.UsersInRoleAsync != null)
            {
                list.Add(Rule_CheckRole);
            }

            list.Add(Rule_Approver);

            return list;
        }

        public virtual bool Check(ProcessInstance processInstance, WorkflowRuntime runtime, string identityId,
            string ruleName, string parameter)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns an empty list when no Approvers parameter exists, so the Approver rule admits
        /// nobody in a process whose approval list was never filled. Otherwise it returns what the
        /// stored object's GetAvailiableApprovers yields.
        /// </summary>
        protected virtual async Task<IEnumerable<string>> RuleGetApprovers(ProcessInstance processInstance)
        {
            var approversParameterName = ParametersBasicPlugin.Approvers.GetName();
            if (!processInstance.IsParameterExisting(approversParameterName))
                return new List<string>();

            var approvers = await processInstance
                .GetParameterAsync<ApproversProvider.Approvers>(approversParameterName)
                .ConfigureAwait(false);

            return approvers.GetAvailiableApprovers();
        }

        /// <summary>
        /// Dispatches on the rule name. CheckRole treats parameter as a role name and succeeds when
        /// identityId is among that role's users. Approver succeeds when identityId is among the
        /// process's available approvers. A null user list gives false, and an unknown rule name
        /// throws NotImplementedException. Membership is an exact, case-sensitive string match.
        /// </summary>
        public virtual async Task<bool> CheckAsync(ProcessInstance processInstance, WorkflowRuntime runtime,
            string identityId,
            string ruleName, string parameter, CancellationToken token)
        {
            switch (ruleName)
            {
                case Rule_CheckRole:
                    // UsersInRoleAsync is called without a null check, so this case depends on
                    // GetRules having left CheckRole out while the delegate is unset.
                    return (await this.UsersInRoleAsync(parameter, processInstance).ContinueWith(x =>
                    {
                        var result = x.Result;
                        if (result == null)
                        {
                            return false;
                        }

                        return result.Contains(identityId);
                    }).ConfigureAwait(false));
                case Rule_Approver:
                    return (await RuleGetApprovers(processInstance).ContinueWith(x =>
                    {
                        var result = x.Result;
                        if (result == null)
                        {
                            return false;
                        }

                        return result.Contains(identityId);
                    }).ConfigureAwait(false));
            }

            throw new NotImplementedException();
        }

        public virtual IEnumerable<string> GetIdentities(ProcessInstance processInstance, WorkflowRuntime runtime, string ruleName,
            string parameter)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// For CheckRole, returns the users of the role named by parameter, exactly as the delegate
        /// returned them, which may be null. For Approver, returns the available approvers, empty
        /// when no list was filled. Any other rule name throws NotImplementedException.
        /// </summary>
        public virtual async Task<IEnumerable<string>> GetIdentitiesAsync(ProcessInstance processInstance, WorkflowRuntime runtime,
            string ruleName, string parameter, CancellationToken token)
        {
            switch (ruleName)
            {
                case Rule_CheckRole:
                    return (await this.UsersInRoleAsync(parameter, processInstance).ContinueWith(x => x.Result)
                        .ConfigureAwait(false));
                case Rule_Approver:
                    return (await RuleGetApprovers(processInstance).ContinueWith(x => x.Result).ConfigureAwait(false));
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// Both flags are true for every rule and scheme, which directs callers to CheckAsync and
        /// GetIdentitiesAsync; the synchronous Check and GetIdentities throw
        /// NotImplementedException.
        /// </summary>
        public virtual bool IsCheckAsync(string ruleName, string schemeCode)
        {
            return true;
        }

        public virtual bool IsGetIdentitiesAsync(string ruleName, string schemeCode)
        {
            return true;
        }

        /// <summary>
        /// Provides no autocomplete suggestions and returns null, not an empty list, for every
        /// category.
        /// </summary>
        public virtual List<string> GetAutocompleteSuggestions(SuggestionCategory category, string value, string schemeCode)
        {
            return null;
        }


        /// <summary>
        /// No synchronous conditions are registered; every condition of this plugin is
        /// asynchronous.
        /// </summary>
        protected virtual void InitialConditions()
        {
        }

        /// <summary>
        /// Each handler matches one ConditionsAsyncBasicPlugin value, and the same values key the
        /// descriptions and formats registered later in the constructor.
        /// </summary>
        protected virtual void InitialConditionsAsync()
        {
            ConditionsAsync.Add(ConditionsAsyncBasicPlugin.CheckAllSubprocessesCompleted,
                ConditionCheckAllSubprocessesCompletedAsync);
            ConditionsAsync.Add(ConditionsAsyncBasicPlugin.CheckHTTPRequest, ConditionCheckHTTPRequestAsync);
            ConditionsAsync.Add(ConditionsAsyncBasicPlugin.IsApprovedByRoles, ConditionIsApprovedByRolesAsync);
            ConditionsAsync.Add(ConditionsAsyncBasicPlugin.IsApprovedByUsers, ConditionIsApprovedByUsersAsync);
            ConditionsAsync.Add(ConditionsAsyncBasicPlugin.IsProcessFinish, ConditionIsProcessFinishAsync);
            ConditionsAsync.Add(ConditionsAsyncBasicPlugin.IsApproveComplete, ConditionIsApproveCompleteAsync);
            ConditionsAsync.Add(ConditionsAsyncBasicPlugin.CheckParameter, ConditionCheckParameterAsync);
        }

        /// <summary>
        /// Compares a process parameter, taken from the root process when ForRootProcess is true,
        /// with the Value text. CompareType defaults to Equal and Value to the empty string. The
        /// separator, default ",", matters only for In and NotIn.
        /// </summary>
        public virtual async Task<bool> ConditionCheckParameterAsync(
            ProcessInstance processInstance,
            WorkflowRuntime runtime,
            Dictionary<string, string> parameters,
            CancellationToken token)
        {

            var parameterName = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.ParameterName, string.Empty);
            var value = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Value, string.Empty);
            var forRootProcess = bool.Parse(GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.ForRootProcess, false.ToLowerCaseString(), false));
            var separator = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Separator, ",");
            var compareType = GetParameterOrDefault<ParametersBasicPlugin>(parameters,
                ParametersBasicPlugin.CompareType, HelperEnum.Name(CompareType.Equal)).GetValue<CompareType>(true);

            ParameterDefinitionWithValue parameter;

            if (forRootProcess)
            {
                parameter = await processInstance.GetRootPersistedParameterAsync(parameterName).ConfigureAwait(false);
            }
            else
            {
                parameter = await processInstance.GetParameterAsync(parameterName).ConfigureAwait(false);
            }

            // A missing parameter and a null value both become null here; otherwise the value is
            // compared through its ToString text. With Equal, a missing parameter does not match
            // the default empty Value, and NotEqual reports true for it.
            var valueFromParameter = parameter?.Value?.ToString();

            return GetCompareResult(compareType, valueFromParameter, value, separator);
        }

        /// <summary>
        /// Shared by ConditionCheckParameterAsync and ConditionCheckHTTPRequestAsync.
        /// valueFromParameter is the left operand and value the right, matching the "parameter -
        /// operator - value" wording in the formats. Equal and NotEqual use object.Equals, an exact
        /// case-sensitive comparison, so "Approved" and "approved" differ.
        /// </summary>
        private bool GetCompareResult(CompareType compareType, string valueFromParameter, string value, string separator)
        {
            switch (compareType)
            {
                case CompareType.Equal:
                    return Equals(valueFromParameter, value);
                case CompareType.NotEqual:
                    return !Equals(valueFromParameter, value);
                case CompareType.Contains:
                    return (valueFromParameter.Contains(value));
                case CompareType.StartWith:
                    return (valueFromParameter.StartsWith(value));
                case CompareType.EndWith:
                    return (valueFromParameter.EndsWith(value));
                // StartAndEndWith needs value at both ends, as "abXab" with value "ab".
                // NotStartAndEndWith needs it at neither end, so it is not the negation of
                // StartAndEndWith: "aXb" with value "a" gives false for both.
                case CompareType.StartAndEndWith:
                    return (valueFromParameter.StartsWith(value) && valueFromParameter.EndsWith(value));
                case CompareType.NotContains:
                    return (!valueFromParameter.Contains(value));
                case CompareType.NotStartWith:
                    return (!valueFromParameter.StartsWith(value));
                case CompareType.NotEndWith:
                    return (!valueFromParameter.EndsWith(value));
                case CompareType.NotStartAndEndWith:
                    return (!valueFromParameter.StartsWith(value) && !valueFromParameter.EndsWith(value));
                // The four ordering comparisons share CompareAsDynamic. It parses both texts with
                // DynamicParameter.ParseJson and applies the operator to the parsed results, so
                // the outcome follows the parsed types and not plain string order.
                case CompareType.Greater:
                    return CompareAsDynamic();
                case CompareType.Less:
                    return CompareAsDynamic();
                case CompareType.GreaterOrEqual:
                    return CompareAsDynamic();
                case CompareType.LessOrEqual:
                    return CompareAsDynamic();
                // In succeeds when the parameter text exactly equals one entry of value split on
                // separator, and NotIn is its negation. For example, value "draft,review" with
                // separator "," and parameter "review" gives true for In and false for NotIn.
                case CompareType.In:
                    return CompareAsList();
                case CompareType.NotIn:
                    return (!CompareAsList());
                // NotCorrect and any unlisted CompareType throw NotImplementedException, so a new
                // enum member needs a case here before it can be used.
                case CompareType.NotCorrect:
                    throw new NotImplementedException();
                default:
                    throw new NotImplementedException();
            }


            // A local function capturing compareType and both texts. Its own switch repeats the
            // four ordering cases and throws InvalidOperationException for anything else, which
            // the outer switch never passes in.
            bool CompareAsDynamic()
            {
                var parsedParameter = DynamicParameter.ParseJson(valueFromParameter);
                var parsedValue = DynamicParameter.ParseJson(value);

                switch (compareType)
                {
                    case CompareType.Greater:
                        return (parsedParameter > parsedValue);
                    case CompareType.Less:
                        return (parsedParameter < parsedValue);
                    case CompareType.GreaterOrEqual:
                        return (parsedParameter >= parsedValue);
                    case CompareType.LessOrEqual:
                        return (parsedParameter <= parsedValue);
                    default:
                        throw new InvalidOperationException();
                }
            }

            // Only value is split. The parameter text is matched whole, so a parameter whose text
            // contains the separator cannot equal any entry.
            bool CompareAsList()
            {
                var splittedValues = value.SplitWithTrim(separator);
                return (splittedValues.Contains(valueFromParameter));
            }
        }

        /// <summary>
        /// With no parameters at all, the mode is AllSubprocesses. Once the dictionary holds any
        /// key, Mode is read with GetParameter, not a defaulting variant. AllSubprocesses checks
        /// only the subprocesses; every other mode uses the runtime check that also covers the
        /// parent process.
        /// </summary>
        public virtual async Task<bool> ConditionCheckAllSubprocessesCompletedAsync(
            ProcessInstance processInstance,
            WorkflowRuntime runtime,
            Dictionary<string, string> parameters,
            CancellationToken token)
        {
            var checkMode = !parameters.Any() ? CheckMode.AllSubprocesses :
                    GetParameter<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Mode).GetValue<CheckMode>(true);
            if (checkMode == CheckMode.AllSubprocesses)
            {
                return await runtime.CheckAllSubprocessesCompletedAsync(processInstance).ConfigureAwait(false);
            }
            else
            {
                return await runtime.CheckAllSubprocessesAndParentProcessCompletedAsync((processInstance))
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// ProcessId falls back to ActionParameter when absent, and an empty result means the
        /// current process. A non-empty value goes through new Guid, which throws FormatException
        /// if it is not a GUID. Only ProcessStatus.Finalized counts as finished; any other status
        /// gives false.
        /// </summary>
        public virtual async Task<bool> ConditionIsProcessFinishAsync(
            ProcessInstance processInstance,
            WorkflowRuntime runtime,
            Dictionary<string, string> parameters,
            CancellationToken token)
        {
            var processIdString = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.ProcessId, ActionParameter);
            if (string.IsNullOrEmpty(processIdString))
            {
                var status = await runtime.GetProcessStatusAsync(processInstance.ProcessId).ConfigureAwait(false);
                return (status == ProcessStatus.Finalized);
            }

            var processId = new Guid(processIdString);

            var foreignStatus = await runtime.GetProcessStatusAsync(processId).ConfigureAwait(false);
            return (foreignStatus == ProcessStatus.Finalized);
        }

        /// <summary>
        /// Every user of every listed role must have taken part, not one user per role. A user
        /// counts when some history entry that is not a Reverse transition names them as executor
        /// or actor. An empty history, an empty combined user list or one absent user gives false.
        /// For example, role Managers with users A and B passes only if both A and B appear on a
        /// non-Reverse entry.
        /// </summary>
        public virtual async Task<bool> ConditionIsApprovedByRolesAsync(ProcessInstance processInstance,
            WorkflowRuntime runtime,
            Dictionary<string, string> parameters, CancellationToken token)
        {
            var history = await runtime.GetProcessHistoryAsync(processInstance.ProcessId).ConfigureAwait(false);
            if (!history.Any())
            {
                return false;
            }

            var separator = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Separator, ",");
            var roles = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Roles, ActionParameter)
                .SplitWithTrim(separator);

            if (UsersInRoleAsync == null)
            {
                throw new Exception(
                    "IsApproved: Set UsersInRole property in BasicPlugin class for using roles-based conditions!");
            }

            var userList = new List<string>();
            foreach (var role in roles)
            {
                var users = await UsersInRoleAsync(role, processInstance).ConfigureAwait(false);
                if (users != null && users.Count() > 0)
                {
                    userList.AddRange(users);
                }
            }

            if(!userList.Any())
            {
                return false;
            }

            foreach (var user in userList)
            {
                if (!history.Any(
                    c => c.TransitionClassifier != TransitionClassifier.Reverse && (c.ExecutorIdentityId == user || c.ActorIdentityId == user)))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Applies the same history test as ConditionIsApprovedByRolesAsync to the listed users,
        /// and Users falls back to ActionParameter when absent. An empty history gives false. If
        /// splitting yields no names, though, the loop never runs and the result is true.
        /// </summary>
        public virtual async Task<bool> ConditionIsApprovedByUsersAsync(
            ProcessInstance processInstance,
            WorkflowRuntime runtime,
            Dictionary<string, string> parameters,
            CancellationToken token)
        {
            var history = await runtime.GetProcessHistoryAsync(processInstance.ProcessId).ConfigureAwait(false);
            if (!history.Any())
            {
                return false;
            }

            var separator = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Separator, ",");
            var users = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Users, ActionParameter)
                .SplitWithTrim(separator);
            foreach (var user in users)
            {
                if (!history.Any(
                    c => c.TransitionClassifier != TransitionClassifier.Reverse && (c.ExecutorIdentityId == user || c.ActorIdentityId == user)))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sends the same kind of request as ActionHTTPRequestAsync, then turns the response into a
        /// boolean through checkRelustFunc. ResultFieldValue, the right operand, defaults to
        /// "true". CompareType defaults to Equal and Separator to ",", as in
        /// ConditionCheckParameterAsync.
        /// </summary>
        public virtual async Task<bool> ConditionCheckHTTPRequestAsync(
            ProcessInstance processInstance,
            WorkflowRuntime runtime,
            Dictionary<string, string> parameters,
            CancellationToken token)
        {
            var url = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Url);
            var post = bool.Parse(GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Post, false.ToLowerCaseString(), false));
            var storeResponse = bool.Parse(GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.StoreResponse, false.ToLowerCaseString(), false));
            var resultFieldName = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.ResultFieldName);
            var resultFieldValue = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.ResultFieldValue, true.ToLowerCaseString());
            var separator = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Separator, ",");
            var compareType = GetParameterOrDefault<ParametersBasicPlugin>(parameters,
                ParametersBasicPlugin.CompareType, HelperEnum.Name(CompareType.Equal)).GetValue<CompareType>(true);


            // First compares the whole body with ResultFieldValue. If the body parses as a JSON
            // object and ResultFieldName is set, that field's value replaces the whole-body
            // result. The key must exist at the top level, checked by ContainsKey, before
            // SelectToken reads it. A missing key throws ArgumentException, which the
            // JsonException handler does not catch. For example, {"status":"ok"} with field status
            // and value ok under Equal gives true.
            Func<HttpResponseMessage, Task<bool>> checkRelustFunc = async (res) =>
            {
                using (var content = res.Content)
                {
                    var result = await content.ReadAsStringAsync().ConfigureAwait(false);

                    if (storeResponse)
                    {
                        await StoreResponce(result, processInstance, parameters).ConfigureAwait(false);
                    }

                    var request_Result = GetCompareResult(compareType, result, resultFieldValue, separator);

                    try
                    {
                        // A body that is not a JSON object, such as plain text or an array, makes
                        // JObject.Parse throw a JsonException. That is tolerated only without
                        // ResultFieldName. For example, the body "true" with no field name keeps
                        // the whole-body result: true against the default value.
                        var json = JObject.Parse(result);
                        if (!string.IsNullOrEmpty(resultFieldName))
                        {
                            if (json.ContainsKey(resultFieldName))
                            {
                                request_Result = GetCompareResult(compareType, (string)json.SelectToken(resultFieldName), resultFieldValue, separator);
                            }
                            else
                            {
                                throw new ArgumentException(string.Format("Response result dictionary not contains parameter with name \"{0}\"", resultFieldName));
                            }
                        }

                        // Besides the single parameter written by StoreResponce, every top-level
                        // property becomes its own Temporary parameter, named after its key and
                        // holding the JSON token. For example, {"a":1,"b":"x"} adds parameters a
                        // and b.
                        if (storeResponse)
                        {
                            foreach (var jObject in json)
                            {
                                processInstance.SetParameter(jObject.Key, jObject.Value, ParameterPurpose.Temporary);
                            }
                        }
                    }
                    catch (JsonException)
                    {
                        if (!string.IsNullOrEmpty(resultFieldName))
                        {
                            throw new ArgumentException("Response result is not dictionary");
                        }
                    }

                    return request_Result;
                }
            };

            using (var client = new HttpClient())
            {
                if (RequestHeaders != null)
                {
                    foreach (var header in RequestHeaders)
                    {
                        client.DefaultRequestHeaders.Add(header.Key, header.Value);
                    }
                }

                // The POST body is built exactly as in ActionHTTPRequestAsync, with the same
                // reserved processId and scheme keys in the form branch.
                if (post)
                {
                    var parametersString = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Parameters);
                    var contentType = GetParameter<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.ContentType)
                            .GetValue<ContentTypeHeaderHTTP>(true);
                    var addProcessInstanceParameters =
                        bool.Parse(GetParameterOrDefault<ParametersBasicPlugin>(parameters,
                            ParametersBasicPlugin.AddProcessInstanceParameters,
                            true.ToLowerCaseString(), false));

                    HttpContent content;

                    if (contentType == ContentTypeHeaderHTTP.Urlencoded)
                    {
                        var dict = parametersString.Parse2xNList(";", "=").ToDictionary(x => x.Item1, x => x.Item2);
                        if (addProcessInstanceParameters)
                        {
                            dict.Add("processId", processInstance.ProcessId.ToString());
                            dict.Add("scheme", processInstance.SchemeCode);
                        }

                        content = new FormUrlEncodedContent(dict);
                    }
                    else
                    {
                        if (addProcessInstanceParameters)
                        {
                            // As in the action, the body must be a JSON object when the process
                            // fields are added; an empty body is treated as an empty object.
                            dynamic jsonString = JObject.Parse(string.IsNullOrWhiteSpace(parametersString) ? "{}" : parametersString);
                            jsonString.processId = processInstance.ProcessId.ToString();
                            jsonString.scheme = processInstance.SchemeCode;
                            parametersString = JsonConvert.SerializeObject(jsonString);
                        }


                        content = new StringContent(parametersString, Encoding.UTF8, contentType.Description());
                    }

                    // The response is disposed only after checkRelustFunc has read and evaluated
                    // it.
                    using (var res = await client.PostAsync(url, content).ConfigureAwait(false))
                    {
                        return await checkRelustFunc(res).ConfigureAwait(false);
                    }
                }
                else
                {
                    using (var res = await client.GetAsync(url).ConfigureAwait(false))
                    {
                        return await checkRelustFunc(res).ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// Needs an Approvers parameter written earlier by FillApproversUsers or
        /// FillApproversRoles. The result is whatever that object's IsApproved reports for the
        /// approvals recorded so far.
        /// </summary>
        public virtual async Task<bool> ConditionIsApproveCompleteAsync(
            ProcessInstance processInstance,
            WorkflowRuntime runtime,
            Dictionary<string, string> parameters,
            CancellationToken token)
        {
            var approvers = await processInstance.GetParameterAsync<ApproversProvider.Approvers>(ParametersBasicPlugin.Approvers.GetName()).ConfigureAwait(false);
            return approvers.IsApproved;
        }
        

        /// <summary>
        /// Description texts keyed by the same enum values as the handler tables; no handler reads
        /// them.
        /// </summary>
        protected virtual void InitialActionsDescriptions()
        {
            ActionsDescriptions[ActionsBasicPlugin.SetActivity] = "Setting an Activity";
            ActionsDescriptions[ActionsBasicPlugin.SetState] = "Setting a State";
        }

        protected virtual void InitialActionsAsyncDescriptions()
        {
            ActionsAsyncDescriptions[ActionsAsyncBasicPlugin.SetParameter] = "Setting a process Parameter value";
            ActionsAsyncDescriptions[ActionsAsyncBasicPlugin.SendEmail] =
                "Sending a letter to the given e-mail";
            ActionsAsyncDescriptions[ActionsAsyncBasicPlugin.CreateProcess] = "Creating a New Procees by Scheme";
            ActionsAsyncDescriptions[ActionsAsyncBasicPlugin.HTTPRequest] =
                "Sending an HTTP(s) Request for the Given Url(GET or POST)";
            ActionsAsyncDescriptions[ActionsAsyncBasicPlugin.FillApproversUsers] =
                "Filling in the list of users, engaged in approval";
            ActionsAsyncDescriptions[ActionsAsyncBasicPlugin.FillApproversRoles] =
                "Filling in the list of roles, engaged in approval";
            ActionsAsyncDescriptions[ActionsAsyncBasicPlugin.RemoveParameter] =
                "Removing a Parameter.";
        }

        /// <summary>
        /// No synchronous conditions exist, so there are no descriptions to add.
        /// </summary>
        protected virtual void InitialConditionsDescriptions()
        {
        }

        protected virtual void InitialConditionsAsyncDescriptions()
        {
            ConditionsAsyncDescriptions[ConditionsAsyncBasicPlugin.CheckAllSubprocessesCompleted] =
                "Checking if all of the subprocesses created in the given process are completed";
            ConditionsAsyncDescriptions[ConditionsAsyncBasicPlugin.CheckHTTPRequest] =
                "Sending an HTTP(s) request to the given Url and comparing the result with the control value";
            ConditionsAsyncDescriptions[ConditionsAsyncBasicPlugin.IsApprovedByRoles] =
                "Checking if the given roles are listed as approved";
            ConditionsAsyncDescriptions[ConditionsAsyncBasicPlugin.IsApprovedByUsers] =
                "Checking if the users with the given ids are listed as approved";
            ConditionsAsyncDescriptions[ConditionsAsyncBasicPlugin.IsProcessFinish] =
                "Checking if a process is finished";
            ConditionsAsyncDescriptions[ConditionsAsyncBasicPlugin.IsApproveComplete] =
                "Checking if the approval is complete";
            ConditionsAsyncDescriptions[ConditionsAsyncBasicPlugin.CheckParameter] =
                "Comparing a parameter value with the given value";
        }


        /// <summary>
        /// Format methods describe each handler's parameters. Their Name fields come from the same
        /// ParametersBasicPlugin members the handlers read, so the keys in a stored parameter
        /// dictionary match what the handlers look up. A default given in a format should stay in
        /// line with the default the handler applies.
        /// </summary>
        protected virtual void InitialFormatsActions()
        {
            ActionsFormats.Add(ActionsBasicPlugin.SetActivity, FormatSetActivity);
            ActionsFormats.Add(ActionsBasicPlugin.SetState, FormatsSetState);
        }

        protected virtual void InitialFormatsActionsAsync()
        {
            ActionsAsyncFormats.Add(ActionsAsyncBasicPlugin.SetParameter, FormatSetParameter);
            ActionsAsyncFormats.Add(ActionsAsyncBasicPlugin.SendEmail, FormatGetSendEmailFormat);
            ActionsAsyncFormats.Add(ActionsAsyncBasicPlugin.CreateProcess, FormatCreateProcess);
            ActionsAsyncFormats.Add(ActionsAsyncBasicPlugin.HTTPRequest, FormatHTTPRequest);
            ActionsAsyncFormats.Add(ActionsAsyncBasicPlugin.FillApproversUsers, FormatFillApproversUsers);
            ActionsAsyncFormats.Add(ActionsAsyncBasicPlugin.FillApproversRoles, FormatFillApproversRoles);
            ActionsAsyncFormats.Add(ActionsAsyncBasicPlugin.RemoveParameter, FormatRemoveParameter);
        }

        protected virtual void InitialFormatsConditions()
        {
        }

        protected virtual void InitialFormatsConditionsAsync()
        {
            ConditionsAsyncFormats.Add(ConditionsAsyncBasicPlugin.CheckHTTPRequest, FormatCheckHTTPRequest);
            ConditionsAsyncFormats.Add(ConditionsAsyncBasicPlugin.IsApprovedByUsers, FormatIsApprovedByUsers);
            ConditionsAsyncFormats.Add(ConditionsAsyncBasicPlugin.IsApprovedByRoles, FormatIsApprovedByRoles);
            ConditionsAsyncFormats.Add(ConditionsAsyncBasicPlugin.IsApproveComplete, FormatIsApproveComplete);
            ConditionsAsyncFormats.Add(ConditionsAsyncBasicPlugin.IsProcessFinish, FormatIsProcessFinish);
            ConditionsAsyncFormats.Add(ConditionsAsyncBasicPlugin.CheckAllSubprocessesCompleted,
                FormatCheckAllSubprocessesCompleted);
            ConditionsAsyncFormats.Add(ConditionsAsyncBasicPlugin.CheckParameter, FormatCheckParameter);
        }

        #region Actions formats

        /// <summary>
        /// Formats the set state.
        /// </summary>
        /// <returns></returns>
        public virtual List<CodeActionParameterDefinition> FormatsSetState()
        {
            // SetAfter defaults to AfterAction, the one value ActionAsyncSetState treats
            // specially; any other choice takes its else branch.
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text, Name = ParametersBasicPlugin.StateName.GetName(),
                    Title = ParametersBasicPlugin.StateName.GetName().CamelCasingToPhrase(true), IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Dropdown, 
                    DropdownValues = HelperEnum.ToDropdownList<SetAfter>(true, SetAfter.NotCorrect), 
                    DefaultValue = SetAfter.AfterAction.GetName(), 
                    Name = ParametersBasicPlugin.SetAfter.GetName(),
                    Title = ParametersBasicPlugin.SetAfter.GetName().CamelCasingToPhrase(true), 
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Checkbox,
                    Name = ParametersBasicPlugin.ForRootProcess.GetName(),
                    Title = ParametersBasicPlugin.ForRootProcess.GetName().CamelCasingToPhrase(true),
                    IsRequired = true,
                    DefaultValue = false.ToLowerCaseString()
                }
            };
        }


        /// <summary>
        /// Formats the set activity.
        /// </summary>
        /// <returns></returns>
        public virtual List<CodeActionParameterDefinition> FormatSetActivity()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text, Name = ParametersBasicPlugin.ActivityName.GetName(),
                    Title = ParametersBasicPlugin.ActivityName.GetName().CamelCasingToPhrase(true), IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Dropdown,
                    DropdownValues = HelperEnum.ToDropdownList<SetAfter>(true, SetAfter.NotCorrect), 
                    DefaultValue = SetAfter.AfterAction.GetName(), 
                    Name = ParametersBasicPlugin.SetAfter.GetName(),
                    Title = ParametersBasicPlugin.SetAfter.GetName().CamelCasingToPhrase(true), IsRequired = true
                }
            };
        }

        /// <summary>
        /// ForRootProcess defaults to "false", the same text the handler falls back to, so
        /// bool.Parse sees a valid value either way.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatRemoveParameter()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text, Name = ParametersBasicPlugin.ParameterName.GetName(),
                    Title = ParametersBasicPlugin.ParameterName.GetName().CamelCasingToPhrase(true), IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Checkbox,
                    Name = ParametersBasicPlugin.ForRootProcess.GetName(),
                    Title = ParametersBasicPlugin.ForRootProcess.GetName().CamelCasingToPhrase(true),
                    IsRequired = true,
                    DefaultValue = false.ToLowerCaseString()
                }

            };
        }

        /// <summary>
        /// Value is optional because ActionSetParameterAsync stores the empty string when it is
        /// absent.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatSetParameter()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text, Name = ParametersBasicPlugin.ParameterName.GetName(),
                    Title = ParametersBasicPlugin.ParameterName.GetName().CamelCasingToPhrase(true), IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text, Name = ParametersBasicPlugin.Value.GetName(),
                    Title = ParametersBasicPlugin.Value.GetName().CamelCasingToPhrase(true), IsRequired = false
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Checkbox,
                    Name = ParametersBasicPlugin.ForRootProcess.GetName(),
                    Title = ParametersBasicPlugin.ForRootProcess.GetName().CamelCasingToPhrase(true),
                    IsRequired = true,
                    DefaultValue = false.ToLowerCaseString()
                }
            };
        }

        /// <summary>
        /// Each mail server field is built inside a lambda handed, with its setting key, to
        /// IfSettingNotSetOrShowSettingsParameters, so that helper decides whether the field is
        /// added. When added, its default is the current plugin setting. To, Subject, IsHTML and
        /// Body are always appended after them. Of the server fields, only login and password are
        /// optional, matching the handler, which sets credentials only when a login is present.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatGetSendEmailFormat()
        {
            var formats = new List<CodeActionParameterDefinition>();
            IfSettingNotSetOrShowSettingsParameters(() =>
                formats.Add(new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text, Name = ParametersBasicPlugin.MailServer.GetName(),
                    Title = ParametersBasicPlugin.MailServer.GetName().CamelCasingToPhrase(true), IsRequired = true,
                    DefaultValue = SettingValue(ParametersBasicPlugin.MailServer, null)
                }), ParametersBasicPlugin.MailServer);


            IfSettingNotSetOrShowSettingsParameters(() =>
                formats.Add(new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Number, Name = ParametersBasicPlugin.MailServerPort.GetName(),
                    Title = ParametersBasicPlugin.MailServerPort.GetName().CamelCasingToPhrase(true),
                    IsRequired = true, DefaultValue = SettingValue(ParametersBasicPlugin.MailServerPort, null)
                }), ParametersBasicPlugin.MailServerPort);


            IfSettingNotSetOrShowSettingsParameters(() =>
                formats.Add(new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text, Name = ParametersBasicPlugin.MailServerFrom.GetName(),
                    Title = ParametersBasicPlugin.MailServerFrom.GetName().CamelCasingToPhrase(true),
                    IsRequired = true, DefaultValue = SettingValue(ParametersBasicPlugin.MailServerFrom, null)
                }), ParametersBasicPlugin.MailServerFrom);


            IfSettingNotSetOrShowSettingsParameters(() =>
                formats.Add(new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text, Name = ParametersBasicPlugin.MailServerLogin.GetName(),
                    Title = ParametersBasicPlugin.MailServerLogin.GetName().CamelCasingToPhrase(true),
                    IsRequired = false, DefaultValue = SettingValue(ParametersBasicPlugin.MailServerLogin, null)
                }), ParametersBasicPlugin.MailServerLogin);


            IfSettingNotSetOrShowSettingsParameters(() =>
                formats.Add(new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text, Name = ParametersBasicPlugin.MailServerPass.GetName(),
                    Title = ParametersBasicPlugin.MailServerPass.GetName().CamelCasingToPhrase(true),
                    IsRequired = false, DefaultValue = SettingValue(ParametersBasicPlugin.MailServerPass, null)
                }), ParametersBasicPlugin.MailServerPass);



            IfSettingNotSetOrShowSettingsParameters(() =>
                formats.Add(new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Checkbox, Name = ParametersBasicPlugin.MailServerSsl.GetName(),
                    Title = ParametersBasicPlugin.MailServerSsl.GetName().CamelCasingToPhrase(true), IsRequired = true,
                    DefaultValue = SettingValue(ParametersBasicPlugin.MailServerSsl, null)
                }), ParametersBasicPlugin.MailServerSsl);


            formats.AddRange(new[]
            {
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text, Name = ParametersBasicPlugin.To.GetName(),
                    Title = ParametersBasicPlugin.To.GetName().CamelCasingToPhrase(true), IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text, Name = ParametersBasicPlugin.Subject.GetName(),
                    Title = ParametersBasicPlugin.Subject.GetName().CamelCasingToPhrase(true), IsRequired = false
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Checkbox, Name = ParametersBasicPlugin.IsHTML.GetName(),
                    Title = ParametersBasicPlugin.IsHTML.GetName().CamelCasingToPhrase(true),
                    DefaultValue = false.ToLowerCaseString(),
                    IsRequired = false
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.TextArea, Name = ParametersBasicPlugin.Body.GetName(),
                    Title = ParametersBasicPlugin.Body.GetName().CamelCasingToPhrase(true), IsRequired = false
                }
            });

            return formats;
        }

        public virtual List<CodeActionParameterDefinition> FormatCreateProcess()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text, Name = ParametersBasicPlugin.Scheme.GetName(),
                    Title = ParametersBasicPlugin.Scheme.GetName().CamelCasingToPhrase(true), IsRequired = true
                }
            };
        }

        /// <summary>
        /// Defaults shown here mirror the handler: Post and StoreResponse off, the storage name
        /// being the HTTPRequest action name plus "_Result", purpose Temporary, content type Json,
        /// and process fields added. ContentType, AddProcessInstanceParameters and Parameters are
        /// read only by the POST branch; a GET ignores them.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatHTTPRequest()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text, Name = ParametersBasicPlugin.Url.GetName(),
                    Title = ParametersBasicPlugin.Url.GetName().CamelCasingToPhrase(true), IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Checkbox, Name = ParametersBasicPlugin.Post.GetName(),
                    Title = ParametersBasicPlugin.Post.GetName().CamelCasingToPhrase(true),
                    DefaultValue = false.ToLowerCaseString(),
                    IsRequired = false
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Checkbox, Name = ParametersBasicPlugin.StoreResponse.GetName(),
                    Title = ParametersBasicPlugin.StoreResponse.GetName().CamelCasingToPhrase(true),
                    DefaultValue = false.ToLowerCaseString(),
                    IsRequired = false
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = ParametersBasicPlugin.ParameterName.GetName(),
                    Comment = "Parameter name for store",
                    Title = ParametersBasicPlugin.ParameterName.GetName().CamelCasingToPhrase(true),
                    DefaultValue = ActionsAsyncBasicPlugin.HTTPRequest.Name() + "_Result",
                    IsRequired = false
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Dropdown,
                    DropdownValues = HelperEnum.ToDropdownList<ParameterPurpose>(true, ParameterPurpose.System),
                    DefaultValue = ParameterPurpose.Temporary.GetName(),
                    Name = ParametersBasicPlugin.ParameterPurpose.Name(),
                    Title = ParametersBasicPlugin.ParameterPurpose.Name().CamelCasingToPhrase(true),
                    Comment = "ParameterPurpose for store",
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Dropdown,
                    DropdownValues = HelperEnum.GetValuesWithoutDefault<ContentTypeHeaderHTTP>(true, ContentTypeHeaderHTTP.NotCorrect).Select(x =>
                        new DropdownValue(x.Description(), x.Name())).ToList(),
                    DefaultValue = ContentTypeHeaderHTTP.Json.GetName(),
                    Name = ParametersBasicPlugin.ContentType.GetName(),
                    Title = ParametersBasicPlugin.ContentType.GetName().CamelCasingToPhrase(true),
                    Comment = "Only for post request",
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Checkbox,
                    Name = ParametersBasicPlugin.AddProcessInstanceParameters.GetName(),
                    Title = "Add process Id and scheme in parameters",
                    Comment = "Only for post request",
                    DefaultValue = true.ToLowerCaseString(),
                    IsRequired = true
                },                
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.TextArea, 
                    Name = ParametersBasicPlugin.Parameters.GetName(),
                    Title = ParametersBasicPlugin.Parameters.GetName().CamelCasingToPhrase(true),
                    Comment = "Only for post request",
                    IsRequired = false
                }
            };
        }

        /// <summary>
        /// Builds one of two shapes, depending on ApproversInStageAsync at call time. Without the
        /// delegate, only Users and Separator are offered, both required, which is all the
        /// FromParameters branch needs. With it, both become optional, and GetUsersFrom (default
        /// FromParameters) and StageName are added, because the delegate branch ignores Users.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatFillApproversUsers()
        {
            var formatList = new List<CodeActionParameterDefinition>();

            if (ApproversInStageAsync == null)
            {
                formatList.Add(new CodeActionParameterDefinition()
                {
                    Type = ParameterType.TextArea, Name = ParametersBasicPlugin.Users.GetName(), Title = ParametersBasicPlugin.Users.GetName().CamelCasingToPhrase(true), Comment = "Example: User1, User2", IsRequired = true
                });
                formatList.Add(new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text, Name = ParametersBasicPlugin.Separator.GetName(), Title = ParametersBasicPlugin.Separator.GetName().CamelCasingToPhrase(true), DefaultValue = ",", IsRequired = true
                });
            }
            else
            {
                formatList.Add(new CodeActionParameterDefinition()
                {
                    Type = ParameterType.TextArea, Name = ParametersBasicPlugin.Users.GetName(), Title = ParametersBasicPlugin.Users.GetName().CamelCasingToPhrase(true), Comment = "Example: User1, User2", IsRequired = false
                });
                formatList.Add(new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text, Name = ParametersBasicPlugin.Separator.GetName(), Title = ParametersBasicPlugin.Separator.GetName().CamelCasingToPhrase(true), DefaultValue = ",", IsRequired = false
                });
                formatList.Add(new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Dropdown, Name = ParametersBasicPlugin.GetUsersFrom.GetName(), Title = ParametersBasicPlugin.GetUsersFrom.GetName().CamelCasingToPhrase(true), DropdownValues = HelperEnum.ToDropdownList<GetUsersFrom>(true, GetUsersFrom.NotCorrect), DefaultValue = GetUsersFrom.FromParameters.GetName(), Comment = "If fill from delegate, parameter \"Users\" value ignore", IsRequired = true
                });

                formatList.Add(new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text, Name = ParametersBasicPlugin.StageName.GetName(), Title = ParametersBasicPlugin.StageName.GetName().CamelCasingToPhrase(true), Comment = "Use for getting Users from delegate", IsRequired = false
                });
            }

            return formatList;
        }


        /// <summary>
        /// Both fields are required: ActionFillApproversRolesAsync reads Roles and Separator with
        /// GetParameter and has no fallback of its own.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatFillApproversRoles()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.TextArea, Name = ParametersBasicPlugin.Roles.GetName(),
                    Title = ParametersBasicPlugin.Roles.GetName().CamelCasingToPhrase(true), Comment = "Example: Role1, Role2",
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text, Name = ParametersBasicPlugin.Separator.GetName(),
                    Title = ParametersBasicPlugin.Separator.GetName().CamelCasingToPhrase(true), DefaultValue = ",",
                    IsRequired = true
                }
            };
        }

        /// <summary>
        /// Separator is marked required with default ",", though only In and NotIn read it; the
        /// handler itself also falls back to ",".
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatCheckParameter()
        {
            return new List<CodeActionParameterDefinition>()
            {               
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text, Name = ParametersBasicPlugin.ParameterName.GetName(),
                    Title = ParametersBasicPlugin.ParameterName.GetName().CamelCasingToPhrase(true), IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Dropdown,
                    DropdownValues = HelperEnum.GetValuesWithoutDefault<CompareType>(true, CompareType.NotCorrect).Select(x =>
                        new DropdownValue(x.Name())).ToList(),
                    DefaultValue = CompareType.Equal.GetName(),
                    Name = ParametersBasicPlugin.CompareType.GetName(),
                    Title = ParametersBasicPlugin.CompareType.GetName().CamelCasingToPhrase(true),
                    Comment = "Compare format: parameter - operator - value from form",
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.TextArea, Name = ParametersBasicPlugin.Value.GetName(),
                    Title = ParametersBasicPlugin.Value.GetName().CamelCasingToPhrase(true), IsRequired = false,
                    Comment = "For In/NotIn type compare set values with separator. Example: value1, value2, value3"
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text, Name = ParametersBasicPlugin.Separator.GetName(),
                    Title = ParametersBasicPlugin.Separator.GetName().CamelCasingToPhrase(true), DefaultValue = ",", 
                    Comment = "Only for In/NotIn type compare",
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Checkbox,
                    Name = ParametersBasicPlugin.ForRootProcess.GetName(),
                    Title = ParametersBasicPlugin.ForRootProcess.GetName().CamelCasingToPhrase(true),
                    IsRequired = true,
                    DefaultValue = false.ToLowerCaseString()
                }
            };
        }

        /// <summary>
        /// ResultFieldValue defaults to "true", so with no other settings the condition passes when
        /// the whole response body is exactly true. ResultFieldName is optional; when set, the
        /// reply must be a JSON object with that top-level key.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatCheckHTTPRequest()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text, Name = ParametersBasicPlugin.Url.GetName(),
                    Title = ParametersBasicPlugin.Url.GetName().CamelCasingToPhrase(true), IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Checkbox, Name = ParametersBasicPlugin.Post.GetName(),
                    Title = ParametersBasicPlugin.Post.GetName().CamelCasingToPhrase(true),
                    DefaultValue = false.ToLowerCaseString(),
                    IsRequired = false
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Checkbox, Name = ParametersBasicPlugin.StoreResponse.GetName(),
                    Title = ParametersBasicPlugin.StoreResponse.GetName().CamelCasingToPhrase(true),
                    DefaultValue = false.ToLowerCaseString(),
                    IsRequired = false
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = ParametersBasicPlugin.ParameterName.GetName(),
                    Comment = "Parameter name for store",
                    Title = ParametersBasicPlugin.ParameterName.GetName().CamelCasingToPhrase(true),
                    DefaultValue = ActionsAsyncBasicPlugin.HTTPRequest.Name() + "_Result",
                    IsRequired = false
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Dropdown,
                    DropdownValues = HelperEnum.ToDropdownList<ParameterPurpose>(true, ParameterPurpose.System),
                    DefaultValue = ParameterPurpose.Temporary.GetName(),
                    Name = ParametersBasicPlugin.ParameterPurpose.Name(),
                    Title = ParametersBasicPlugin.ParameterPurpose.Name().CamelCasingToPhrase(true),
                    Comment = "ParameterPurpose for store",
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text,
                    Name = ParametersBasicPlugin.ResultFieldName.GetName(),
                    Title = ParametersBasicPlugin.ResultFieldName.GetName().CamelCasingToPhrase(true),
                    Comment = "Selector for json. If not set - value will be compare with all result",
                    IsRequired = false
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Dropdown,
                    DropdownValues = HelperEnum.GetValuesWithoutDefault<CompareType>(true, CompareType.NotCorrect).Select(x =>
                        new DropdownValue(x.Name())).ToList(),
                    DefaultValue = CompareType.Equal.GetName(),
                    Name = ParametersBasicPlugin.CompareType.GetName(),
                    Title = ParametersBasicPlugin.CompareType.GetName().CamelCasingToPhrase(true),
                    Comment = "Compare format: request result - operator - value from form",
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.TextArea, Name = ParametersBasicPlugin.ResultFieldValue.GetName(),
                    Title = ParametersBasicPlugin.ResultFieldValue.GetName().CamelCasingToPhrase(true),
                    DefaultValue = true.ToLowerCaseString(),
                    Comment = "For In/NotIn type compare set values with separator. Example: value1, value2, value3",
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text, Name = ParametersBasicPlugin.Separator.GetName(),
                    Title = ParametersBasicPlugin.Separator.GetName().CamelCasingToPhrase(true), DefaultValue = ",", 
                    Comment = "Only for In/NotIn type compare",
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Checkbox, Name = ParametersBasicPlugin.AddProcessInstanceParameters.GetName(),
                    Title = "Add process Id and scheme in parameters",
                    Comment = "Only for post request",
                    DefaultValue = true.ToLowerCaseString(),
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Dropdown,
                    DropdownValues = HelperEnum.GetValuesWithoutDefault<ContentTypeHeaderHTTP>(true, ContentTypeHeaderHTTP.NotCorrect).Select(x =>
                        new DropdownValue(x.Description(), x.Name())).ToList(),
                    DefaultValue = ContentTypeHeaderHTTP.Json.GetName(),
                    Name = ParametersBasicPlugin.ContentType.GetName(),
                    Title = ParametersBasicPlugin.ContentType.GetName().CamelCasingToPhrase(true),
                    Comment = "Only for post request",
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.TextArea, Name = ParametersBasicPlugin.Parameters.GetName(),
                    Title = ParametersBasicPlugin.Parameters.GetName().CamelCasingToPhrase(true),
                    Comment = "Only for post request",
                    IsRequired = false
                }
            };
        }

        /// <summary>
        /// Users and Separator mirror ConditionIsApprovedByUsersAsync, which also accepts an absent
        /// Users by falling back to ActionParameter.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatIsApprovedByUsers()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.TextArea, Name = ParametersBasicPlugin.Users.GetName(),
                    Title = ParametersBasicPlugin.Users.GetName().CamelCasingToPhrase(true), Comment = "Example: User1, User2",
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text, Name = ParametersBasicPlugin.Separator.GetName(),
                    Title = ParametersBasicPlugin.Separator.GetName().CamelCasingToPhrase(true), DefaultValue = ",",
                    IsRequired = true
                }
            };
        }

        /// <summary>
        /// Roles and Separator mirror what ConditionIsApprovedByRolesAsync reads, with "," as the
        /// separator in both places.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatIsApprovedByRoles()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.TextArea, Name = ParametersBasicPlugin.Roles.GetName(),
                    Title = ParametersBasicPlugin.Roles.GetName().CamelCasingToPhrase(true), Comment = "Example: Role1, Role2",
                    IsRequired = true
                },
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text, Name = ParametersBasicPlugin.Separator.GetName(),
                    Title = ParametersBasicPlugin.Separator.GetName().CamelCasingToPhrase(true), DefaultValue = ",",
                    IsRequired = true
                }
            };
        }

        /// <summary>
        /// No parameters, because ConditionIsApproveCompleteAsync reads only the stored Approvers
        /// object.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatIsApproveComplete()
        {
            return new List<CodeActionParameterDefinition>();
        }

        /// <summary>
        /// ProcessId is optional because an empty value makes ConditionIsProcessFinishAsync check
        /// the current process.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatIsProcessFinish()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Text, Name = ParametersBasicPlugin.ProcessId.GetName(),
                    Title = ParametersBasicPlugin.ProcessId.GetName().CamelCasingToPhrase(true), Comment = "If not set will be use id for current process",
                    IsRequired = false
                }
            };
        }

        /// <summary>
        /// Mode defaults to AllSubprocesses, the same mode the handler assumes when it receives no
        /// parameters at all.
        /// </summary>
        public virtual List<CodeActionParameterDefinition> FormatCheckAllSubprocessesCompleted()
        {
            return new List<CodeActionParameterDefinition>()
            {
                new CodeActionParameterDefinition()
                {
                    Type = ParameterType.Dropdown,
                    DropdownValues = HelperEnum.GetValuesWithoutDefault<CheckMode>(true, CheckMode.NotCorrect).Select(x =>
                        new DropdownValue(x.Name())).ToList(),
                    DefaultValue = CheckMode.AllSubprocesses.GetName(), Name = ParametersBasicPlugin.Mode.GetName(), Title = ParametersBasicPlugin.Mode.GetName().CamelCasingToPhrase(true),
                    IsRequired = true
                }
            };
        }

        #endregion
    }
}
