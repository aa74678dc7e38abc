/*
 * Implements the basic workflow actions (activity and state changes, running a command in another
 * process, setting a parameter, sending mail, creating a process) and registers them in the
 * plugin's action tables. InitialActions and InitialActionsAsync fill the Actions and ActionsAsync
 * tables, keyed by enum values, with the handler methods below. Each handler reads its inputs from
 * the string dictionary it is given: GetParameter for required values, the OrDefault variants for
 * optional ones, and the FromSettings variant so that mail server values can come from plugin
 * settings. Setting_DontCompileExpressions decides in SetParameter and CreateProcess whether
 * values are evaluated as expressions, read from the instance's ActionParameterBeforeSubstitution
 * text, or taken as plain strings.
 */
using Newtonsoft.Json;
using RenvoVio.Workflow.Core;
using RenvoVio.Workflow.Core.CodeActions;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Plugins.BasicsPlugin;
using RenvoVio.Workflow.Plugins.CustomWorkflowProviders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Plugins
{
    public partial class BasicPlugin : WorkflowPluginWithRuleProvider<
        ActionsBasicPlugin,
        ActionsAsyncBasicPlugin,
        ConditionsBasicPlugin,
        ConditionsAsyncBasicPlugin,
        RulesBasicPlugin,
        RulesAsyncBasicPlugin
        >
    {
        private WorkflowRuntime _runtime;
        private const string UniversalSchemeCode = "*";

        private UsersInRoleAsyncDelegate _usersInRoleAsync;

        /// <summary>
        /// Hooks the host can assign directly, exposed as public delegate fields rather than
        /// properties.
        /// </summary>
        public ApproversInStageAsyncDelegate ApproversInStageAsync;
        public CheckPredefinedActorAsyncDelegate CheckPredefinedActorAsync;
        public GetPredefinedIdentitiesAsyncDelegate GetPredefinedIdentitiesAsync;
        public UpdateDocumentStateDelegate UpdateDocumentStateAsync;

        protected virtual void InitialActions()
        {
            // SetActivity goes into the synchronous table, because its handler takes no
            // CancellationToken and returns nothing.
            Actions.Add(ActionsBasicPlugin.SetActivity, ActionAsyncSetActivity);
        }

        protected virtual void InitialActionsAsync()
        {
            // Every handler registered here has the shape (instance, runtime, parameters, token)
            // returning a Task; this method adds ten entries.
            ActionsAsync.Add(ActionsAsyncBasicPlugin.ExecuteCommand, ActionAsyncExecuteCommand);
            ActionsAsync.Add(ActionsAsyncBasicPlugin.SetState, ActionAsyncSetState);
            ActionsAsync.Add(ActionsAsyncBasicPlugin.SetParameter, ActionSetParameterAsync);
            ActionsAsync.Add(ActionsAsyncBasicPlugin.SendEmail, ActionSendEmailAsync);
            ActionsAsync.Add(ActionsAsyncBasicPlugin.CreateProcess, ActionCreateProcessAsync);
            ActionsAsync.Add(ActionsAsyncBasicPlugin.HTTPRequest, ActionHttpRequestAsync);
            ActionsAsync.Add(ActionsAsyncBasicPlugin.FillApproversUsers, ActionFillApproversUsersAsync);
            ActionsAsync.Add(ActionsAsyncBasicPlugin.RemoveParameter, ActionRemoveParameterAsync);
            ActionsAsync.Add(ActionsAsyncBasicPlugin.DeleteSubprocesses, ActionDeleteSubprocessesAsync);
            ActionsAsync.Add(ActionsAsyncBasicPlugin.ClearApprovers, ActionClearApproversAsync);
        }

        /// <summary>
        /// Changes nothing at once: it only marks the instance so the runtime moves it to
        /// ActivityName later, with the SetAfter parameter choosing when.
        /// </summary>
        protected virtual void ActionAsyncSetActivity(ProcessInstance processInstance, WorkflowRuntime runtime,
            Dictionary<string, string> parameters)
        {
            var activityName = GetParameter<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.ActivityName);

            var setAfter =
                GetParameter<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.SetAfter).GetValue<SetAfter>();

            // AfterAction applies the change as soon as this action finishes; any other SetAfter
            // value defers it until the whole current activity has run.
            if (setAfter == SetAfter.AfterAction)
                processInstance.SetActivityAfterActionExecution(activityName);
            else
                processInstance.SetActivityAfterActivityExecution(activityName);
        }

        /// <summary>
        /// Runs a named command in a different process as the identity of the current instance; the
        /// checks below run in order, and the first one that fails throws.
        /// </summary>
        protected virtual async Task ActionAsyncExecuteCommand(ProcessInstance processInstance,
            WorkflowRuntime runtime, Dictionary<string, string> parameters, CancellationToken token)
        {
            var commandName = GetParameter<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.CommandName);

            var processIdStr = GetParameter<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.ProcessId);

            Guid processId;
            if (!Guid.TryParse(processIdStr, out processId))
                throw new Exception("ExecuteCommand: " + ParametersBasicPlugin.ProcessId.Name() +
                                    " must be Guid");

            if (!await runtime.IsProcessExistsAsync(processId).ConfigureAwait(false))
                throw new Exception($"ExecuteCommand: Process with processId = {processId} does not exist");

            // A command may only target another process; passing the current instance's own id is
            // rejected here.
            if (processId == processInstance.ProcessId)
                throw new Exception($"ExecuteCommand: You cannot call the command in the same process");

            // Only the commands available to this identity are returned, so a command that exists
            // in the scheme but is not open to the user still ends in the "does not exist" error.
            var commands = (await runtime.GetAvailableCommandsAsync(processId, processInstance.IdentityId).ConfigureAwait(false));
            // The match is exact and case-sensitive, and the first command with that name is used.
            var command = commands.FirstOrDefault(c => c.CommandName == commandName);
            if (command == null)
            {
                throw new Exception($"ExecuteCommand: Command with commandName = {commandName} does not exist");
            }

            // Passing the impersonated identity as well keeps the command under the same actor as
            // the action that triggered it.
            await runtime.ExecuteCommandAsync(command, processInstance.IdentityId,
                processInstance.ImpersonatedIdentityId, token).ConfigureAwait(false);

            return;
        }

        /// <summary>
        /// Sets a state either at once in another process or with a delay in the current one;
        /// ProcessId is optional and defaults to the current instance.
        /// </summary>
        protected virtual async Task ActionAsyncSetState(ProcessInstance processInstance, WorkflowRuntime runtime,
            Dictionary<string, string> parameters, CancellationToken token)
        {
            var stateName = GetParameter<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.StateName);

            var changeAfter = GetParameter<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.SetAfter).GetValue<SetAfter>(); 

            // Example: with ProcessId omitted, the default is the current ProcessId string, so
            // parsing succeeds, the existence check passes, and control reaches the deferred
            // branch below.
            var processIdStr = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.ProcessId, processInstance.ProcessId.ToString());

            Guid processId;
            if (!Guid.TryParse(processIdStr, out processId))
                throw new Exception("ExecuteCommand: " + ParametersBasicPlugin.ProcessId.Name() +
                                    " must be Guid");

            if (!await runtime.IsProcessExistsAsync(processId).ConfigureAwait(false))
                throw new Exception($"ExecuteCommand: Process with processId = {processId} does not exist");

            // For another process the state is set immediately through the runtime, and SetAfter
            // is read but ignored.
            if (processId != processInstance.ProcessId)
            {
                await runtime.SetStateAsync(new SetStateParams(processId, stateName)).ConfigureAwait(false);
                return;
            }

            if (changeAfter == SetAfter.AfterAction)
                processInstance.SetStateAfterActionExecution(stateName);
            else
                processInstance.SetStateAfterActivityExecution(stateName);

            return;
        }

        /// <summary>
        /// Stores one parameter on the instance, or on the root process, after an optional
        /// expression evaluation.
        /// </summary>
        public virtual async Task ActionSetParameterAsync(ProcessInstance processInstance, WorkflowRuntime runtime,
            Dictionary<string, string> parameters, CancellationToken token)
        {
            var parameterName = GetParameter<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.ParameterName);
            
            var usingExpression = !Setting_DontCompileExpressions;
            // With expressions enabled and the raw action text present, Value is read from that
            // unsubstituted text instead of from the substituted dictionary.
            var valueParameters = usingExpression && !string.IsNullOrEmpty(processInstance.ActionParameterBeforeSubstitution) ? ToParameters(processInstance.ActionParameterBeforeSubstitution) : parameters;
            
            var value = GetParameterOrDefault<ParametersBasicPlugin>(valueParameters, ParametersBasicPlugin.Value, string.Empty);

            // A missing, empty or whitespace-only Value throws, so this action can never store an
            // empty string.
            if (String.IsNullOrWhiteSpace(value))
            {
                string parameterValue = ParametersBasicPlugin.Value.Name();
                throw new ArgumentException(ActionsAsyncBasicPlugin.SetParameter.Name() + ": parameter " + parameterValue + " must be specified.", parameterValue);
            }

            object valueProcessed;
            if (usingExpression)
            {
                var expressionManager = await ExpressionsUtils.GetExpressionManagerAsync(runtime, processInstance.ProcessScheme).ConfigureAwait(false);
                // The Value text is evaluated as an expression with this instance as context, and
                // its result, of any type, becomes the stored value; with compilation disabled the
                // raw string is stored instead.
                valueProcessed = await expressionManager.CompileIfNotContainsAndInvokeAsync<object>(processInstance, value, false, ExpressionsInvoker.FunctionNameStatic).ConfigureAwait(false);
            }
            else
            {
                valueProcessed = value;
            }

            // ForRootProcess defaults to "false"; bool.Parse accepts only true or false in any
            // letter case, so a value such as "yes" throws FormatException.
            var forRootProcess =
                bool.Parse(GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.ForRootProcess,
                    false.ToLowerCaseString(), false));

            // The root variant writes to the root process's persistent parameters; otherwise the
            // parameter is persisted on this instance.
            if (forRootProcess)
                await processInstance.SetRootPersistenceParameterAsync(parameterName, valueProcessed).ConfigureAwait(false);
            else
                await processInstance.SetParameterAsync(parameterName, valueProcessed, ParameterPurpose.Persistence).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends one mail through SMTP; server, port, sender and credentials come from the action
        /// parameters or from plugin settings.
        /// </summary>
        public virtual async Task ActionSendEmailAsync(ProcessInstance processInstance, WorkflowRuntime runtime,
            Dictionary<string, string> parameters, CancellationToken token)
        {
            var mailServer = GetParameterOrFromSettingsOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.MailServer,
                string.Empty);

            // int.Parse on the empty default throws FormatException, so a port must be supplied by
            // parameters or settings.
            var mailServerPort =
                int.Parse(GetParameterOrFromSettingsOrDefault<ParametersBasicPlugin>(parameters,
                    ParametersBasicPlugin.MailServerPort, string.Empty));

            var mailServerFrom =
                GetParameterOrFromSettingsOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.MailServerFrom,
                    string.Empty);

            var mailServerLogin =
                GetParameterOrFromSettingsOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.MailServerLogin,
                    string.Empty);

            var mailServerPass =
                GetParameterOrFromSettingsOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.MailServerPass,
                    string.Empty);

            var mailServerSsl =
                bool.Parse(GetParameterOrFromSettingsOrDefault<ParametersBasicPlugin>(parameters,
                    ParametersBasicPlugin.MailServerSsl, false.ToLowerCaseString(), false));

            // To is required; MailMessage parses it as a comma-separated address list, and a
            // malformed address throws.
            var to = GetParameter<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.To);


            var subject =
                GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Subject,
                    string.Empty);

            var ccList =
                JsonConvert.DeserializeObject<string[]>(GetParameterOrDefault<ParametersBasicPlugin>(parameters,
                    ParametersBasicPlugin.CcList, string.Empty));

            var bccList = JsonConvert.DeserializeObject<string[]>(GetParameterOrDefault<ParametersBasicPlugin>(
                parameters,
                ParametersBasicPlugin.BccList, string.Empty));

            var replyToList = JsonConvert.DeserializeObject<string[]>(GetParameterOrDefault<ParametersBasicPlugin>(
                parameters,
                ParametersBasicPlugin.ReplyToList, string.Empty));

            var body = GetParameterOrDefault<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Body,
                string.Empty);

            var isHtml =
                bool.Parse(GetParameterOrDefault<ParametersBasicPlugin>(parameters,
                    ParametersBasicPlugin.IsHTML, false.ToLowerCaseString(), false));

            using (var msg = new MailMessage(mailServerFrom, to, subject, body)
            {
                IsBodyHtml = isHtml
            })
            {
                if (ccList != null)
                    ccList.ToList().ForEach(c => { msg.CC.Add(new MailAddress(c)); });

                if (bccList != null)
                    bccList.ToList().ForEach(b => { msg.Bcc.Add(new MailAddress(b)); });

                if (replyToList != null)
                    replyToList.ToList().ForEach(r => { msg.ReplyToList.Add(new MailAddress(r)); });

                using (var smtpClient = new SmtpClient(mailServer, mailServerPort))
                {
                    // Credentials are set when either the login or the password is non-empty;
                    // otherwise the client sends without explicit credentials.
                    if (!string.IsNullOrEmpty(mailServerLogin) || !string.IsNullOrEmpty(mailServerPass))
                    {
                        smtpClient.Credentials = new NetworkCredential(mailServerLogin, mailServerPass);
                    }
                    smtpClient.EnableSsl = mailServerSsl;
                    // Send blocks and does not observe the token; because the method has no await,
                    // its Task is already finished when it returns, and any exception is carried
                    // by that Task.
                    smtpClient.Send(msg);
                }
            }
        }

        /// <summary>
        /// Starts a new process of the named scheme; ProcessId defaults to a fresh Guid, and
        /// Guid.Parse throws when a supplied id is malformed.
        /// </summary>
        public virtual async Task ActionCreateProcessAsync(ProcessInstance processInstance, WorkflowRuntime runtime,
            Dictionary<string, string> parameters, CancellationToken token)
        {
            var scheme = GetParameter<ParametersBasicPlugin>(parameters, ParametersBasicPlugin.Scheme);

            var processId = Guid.Parse(GetParameterOrDefault<ParametersBasicPlugin>(parameters,
                ParametersBasicPlugin.ProcessId, Guid.NewGuid().ToString()));

            // ProcessCreationParameters is required and holds a JSON list of entries with Name,
            // Value and Persist.
            var processParameters =
                JsonConvert.DeserializeObject<List<ParameterInObject>>(
                    GetParameter<ParametersBasicPlugin>(
                        parameters,
                        ParametersBasicPlugin.ProcessCreationParameters));

            var usingExpression = !Setting_DontCompileExpressions;
            // The raw, unsubstituted list is matched to the parsed one by index rather than by
            // name, so the i-th raw Value overwrites the i-th parsed Value and both lists must be
            // in the same order.
            if (usingExpression && !string.IsNullOrEmpty(processInstance.ActionParameterBeforeSubstitution) && processParameters != null)
            {
                var prosseccParameters = JsonConvert.DeserializeObject<List<ParameterInObject>>(GetParameterOrDefault<ParametersBasicPlugin>(
                    ToParameters(processInstance.ActionParameterBeforeSubstitution),
                    ParametersBasicPlugin.ProcessCreationParameters, string.Empty));

                for (int i = 0; i < (prosseccParameters?.Count ?? 0); i++)
                {
                    var prosseccParameter = prosseccParameters[i];
                    processParameters[i].Value = prosseccParameter.Value;
                }
            }

            // A null list, for example from JSON "null", becomes empty, so the process is still
            // created, just without parameters.
            if (processParameters == null)
            {
                processParameters = new List<ParameterInObject>();
            }

            // The new instance takes the tenant of the instance that runs this action.
            CreateInstanceParams createInstaceParams = new CreateInstanceParams(scheme, processId)
            {
                TenantId = processInstance.TenantId
            };

            // The target scheme is loaded for that tenant to find the parameters it declares and
            // their types.
            var initialScheme = await runtime.Builder.GetProcessSchemeAsync(scheme, processInstance.TenantId).ConfigureAwait(false);
            foreach (var param in processParameters)
            {
                // An exact-case name match is tried first and a case-insensitive one after that;
                // for example "amount" binds to a declared "Amount" only when no "amount" is
                // declared, and the declared name is used from then on.
                var parameter = initialScheme.Parameters.FirstOrDefault(p => p.Name.Equals(param.Name, StringComparison.Ordinal))
                        ?? initialScheme.Parameters.FirstOrDefault(p => p.Name.Equals(param.Name, StringComparison.OrdinalIgnoreCase));

                object valueProcessed = null;

                if (usingExpression)
                {
                    // The expression manager comes from the current process's scheme, not the
                    // target scheme, and the expression runs with the current instance as context.
                    var expressionManager = await ExpressionsUtils.GetExpressionManagerAsync(runtime, processInstance.ProcessScheme).ConfigureAwait(false);
                    valueProcessed = await expressionManager.CompileIfNotContainsAndInvokeAsync<object>(processInstance, param.Value, false, ExpressionsInvoker.FunctionNameStatic).ConfigureAwait(false);
                }

                string name = null;
                object value;
                // A parameter the scheme does not declare keeps its given name, and its value is
                // the expression result or, without expressions, the Value parsed as JSON.
                if (parameter == null)
                {
                    name = param.Name;
                    value = usingExpression ? valueProcessed : DynamicParameter.ParseJson(param.Value);
                }
                else
                {
                    name = parameter.Name; 
                    if (usingExpression)
                    {
                        // With expressions on, a declared parameter takes the result only if Check
                        // accepts its runtime type for the declared type; otherwise
                        // ArgumentException is thrown.
                        if (!HelperTypeConverterForProcessParameters.Check(valueProcessed?.GetType(),parameter.Type, valueProcessed))
                        {
                            throw new ArgumentException("To override initial parameters, the types must match");
                        }
                        value = valueProcessed;
                    }
                    else if (parameter.Type == typeof(string))
                    {
                        value = param.Value;
                    }
                    else
                    {
                        value = ParametersSerializer.Deserialize(param.Value, parameter.Type);
                    }
                }

                // Persist decides whether the value is saved with the new process or passed to it
                // only as a temporary parameter.
                if (param.Persist)
                {
                    createInstaceParams.AddPersistentParameter(name, value);
                }
                else
                {
                    createInstaceParams.AddTemporaryParameter(name, value);
                }
            }

            await runtime.CreateInstanceAsync(createInstaceParams, token).ConfigureAwait(false);
        }
    }
}
